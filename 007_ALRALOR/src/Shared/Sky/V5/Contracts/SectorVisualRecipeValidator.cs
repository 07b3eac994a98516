/*
 * Checks a sector visual recipe and collects every problem as an error with a code and a path,
 * rather than stopping at the first one. The private Validate goes through the recipe one section
 * at a time, and each helper appends to one shared error list. The checkNumbers flag splits the
 * work in two. A structural pass checks versions, ids, enum values and references. A full pass
 * also range-checks directions, sizes, intensities and weights. Component version 2 gates the
 * optional galaxy, brararo, constellation and nebula sections, and ValidateRegionStructure reuses
 * the same helpers on loose region fields in structural mode.
 */
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>Deterministic structural and numeric validation for a sector recipe.</summary>
public static class SectorVisualRecipeValidator
{
    /// <summary>Validates a complete projected recipe.</summary>
    public static SkyValidationResult Validate(SectorVisualRecipe recipe)
        => Validate(recipe, checkNumbers: true);

    /// <summary>Validates closed versions, identifiers and references without numeric checks.</summary>
    public static SkyValidationResult ValidateStructure(SectorVisualRecipe recipe)
        => Validate(recipe, checkNumbers: false);

    /// <summary>
    /// Helpers run in a fixed order and only append, so errors in the result follow section order.
    /// No helper stops later ones from running, so one recipe can yield several errors touching the
    /// same field.
    /// </summary>
    private static SkyValidationResult Validate(SectorVisualRecipe recipe, bool checkNumbers)
    {
        var errors = new List<SkyValidationError>();
        ValidateVersions(recipe.SchemaVersion, recipe.ComponentVersion, recipe.PaletteVersion,
            recipe.SemanticsVersion, recipe.AnimationVersion, errors);
        // Blank or whitespace-only values count as missing, and one combined error is added
        // however many of the three are blank.
        if (string.IsNullOrWhiteSpace(recipe.ScopeKey) || string.IsNullOrWhiteSpace(recipe.RecipeRevision)
            || string.IsNullOrWhiteSpace(recipe.BackgroundProfile))
            Add(errors, "INVALID_RECIPE_IDENTITY", "recipe", "Scope, revision and background profile are required.");
        // Doppler is optional. Its own IsValid decides the outcome, so it is checked in structural
        // passes as well as full ones.
        if (recipe.Doppler is not null && !recipe.Doppler.IsValid())
            Add(errors, "INVALID_BRARARO", "doppler", "Invalid Doppler profile, version or response curve.");
        ValidateBackground(recipe, errors, checkNumbers);
        // Faint stars and the bright-star catalog are only range-checked, so a structural pass
        // skips them entirely. Catalog errors are merged into this list unchanged.
        if (checkNumbers)
        {
            ValidateFaintStars(recipe.FaintStars, errors);
            errors.AddRange(SkyCatalogValidator.Validate(recipe.BrightStars).Errors);
        }
        // Lighting does its own lookup of its primary object in the raw object list and does not
        // depend on the results of this step.
        ValidateCelestialObjects(recipe.CelestialObjects, recipe.AnimationVersion, errors, checkNumbers);
        ValidateLighting(recipe, errors, checkNumbers);
        ValidateComposition(recipe.Composition, errors, checkNumbers);
        ValidateProvenance(recipe.Provenance, errors);
        ValidateNebula(recipe, errors, checkNumbers);
        ValidateConstellations(recipe.Constellations, recipe.ComponentVersion, errors, checkNumbers);
        ValidateBraraRo(recipe.BraraRo, recipe.ComponentVersion, errors, checkNumbers);
        ValidateGalaxies(recipe, errors, checkNumbers);
        return new SkyValidationResult(errors);
    }

    private static void ValidateGalaxies(SectorVisualRecipe recipe, List<SkyValidationError> errors, bool checkNumbers)
    {
        var galaxies = recipe.Galaxies;
        // An empty galaxy list is valid on any component version, because the version gate only
        // applies once a galaxy is present.
        if (galaxies.Count == 0) return;
        // On component version 1 the per-galaxy checks are skipped, so only this one error appears
        // however many galaxies are listed.
        if (recipe.ComponentVersion < 2)
        {
            Add(errors, "INVALID_GALAXIES", "galaxies", "Galaxies require component version 2 or later.");
            return;
        }
        // Having more than two galaxies is reported once, but the loop still checks every entry.
        // For example, three entries with one undefined kind give two errors.
        if (galaxies.Count > 2) Add(errors, "INVALID_GALAXIES", "galaxies", "Too many galaxies for one sector.");
        for (var index = 0; index < galaxies.Count; index++)
        {
            var galaxy = galaxies[index];
            // A null entry or an undefined kind fails even in a structural pass. The ||
            // short-circuits, so galaxy.IsValid is never called on null and only runs when
            // checkNumbers is set.
            if (galaxy is null || !System.Enum.IsDefined(galaxy.Kind) || (checkNumbers && !galaxy.IsValid()))
                Add(errors, "INVALID_GALAXIES", $"galaxies[{index}]", "Galaxy kind, direction, angular size, inclination, position angle or brightness are out of range.");
        }
    }

    private static void ValidateBraraRo(BraraRoParameters? p, int componentVersion, List<SkyValidationError> errors, bool checkNumbers)
    {
        // Absent parameters are allowed. On component version 1 only the version error is reported
        // and the numeric check is skipped.
        if (p is null) return;
        if (componentVersion < 2)
            Add(errors, "INVALID_BRARARO", "braraRo", "Brararo parameters require component version 2 or later.");
        else if (checkNumbers && !p.IsValid())
            Add(errors, "INVALID_BRARARO", "braraRo", "Cold dust share, floor glow, warm addition, glow or WebGL component divisor are out of range.");
    }

    private static void ValidateConstellations(ConstellationLayout? layout, int componentVersion, List<SkyValidationError> errors, bool checkNumbers)
    {
        if (layout is null) return;
        if (componentVersion < 2)
        {
            Add(errors, "INVALID_CONSTELLATIONS", "constellations", "Constellation layout requires component version 2 or later.");
            return;
        }
        // A structural failure returns early, so the numeric IsValid is not also reported for the
        // same layout.
        if (!layout.IsStructurallyValid())
        {
            Add(errors, "INVALID_CONSTELLATIONS", "constellations.figures", "At least one valid constellation figure is required.");
            return;
        }
        if (checkNumbers && !layout.IsValid())
            Add(errors, "INVALID_CONSTELLATIONS", "constellations", "Constellation counts, magnitude limit, spacing or figures are out of range.");
    }

    private static void ValidateNebula(SectorVisualRecipe recipe, List<SkyValidationError> errors, bool checkNumbers)
    {
        var nebula = recipe.Nebula;
        // Nebula is optional. Unlike galaxies, a version-1 recipe still gets the DNA, family and
        // shape checks alongside the component-version error from ValidateNebulaRegion.
        if (nebula is null) return;
        if (!System.Enum.IsDefined(nebula.Dna))
            Add(errors, "UNKNOWN_NEBULA_DNA", "nebula.dna", "Unknown nebula DNA archetype.");
        ValidateNebulaRegion(recipe.ComponentVersion, nebula.PaletteCatalogVersion,
            nebula.GeneratorVersion, errors);
        // The family lookup runs only for a known catalog version. An unknown version therefore
        // yields just the palette-version error, not a second family error.
        if (NebulaPaletteCatalog.IsKnownVersion(nebula.PaletteCatalogVersion)
            && !NebulaPaletteCatalog.TryGet(nebula.PaletteCatalogVersion, nebula.FamilyId, out _))
            Add(errors, "UNKNOWN_NEBULA_FAMILY", "nebula.familyId", "Nebula family is not in the palette catalog version.");
        // Shape and illuminator are each optional, and both are checked only in a full pass.
        if (checkNumbers && nebula.Shape is not null && !nebula.Shape.IsValid())
            Add(errors, "INVALID_NEBULA", "nebula.shape", "Nebula azimuth, elevation, distance or edge angle are out of range.");
        if (checkNumbers && nebula.Illuminator is not null && !nebula.Illuminator.IsValid())
            Add(errors, "INVALID_NEBULA", "nebula.illuminator", "Nebula illuminator needs a unit direction and a positive temperature.");
    }

    /// <summary>
    /// Shared by the full recipe path and ValidateRegionStructure. These checks are all
    /// non-numeric, so they take no checkNumbers flag.
    /// </summary>
    private static void ValidateNebulaRegion(
        int componentVersion,
        int paletteCatalogVersion,
        string generatorVersion,
        List<SkyValidationError> errors)
    {
        if (componentVersion < 2)
            Add(errors, "INVALID_NEBULA", "nebula", "Nebula component requires component version 2 or later.");
        if (!NebulaPaletteCatalog.IsKnownVersion(paletteCatalogVersion))
            Add(errors, "UNKNOWN_NEBULA_PALETTE_VERSION", "nebula.paletteCatalogVersion", "Unknown nebula palette catalog version.");
        if (string.IsNullOrWhiteSpace(generatorVersion))
            Add(errors, "INVALID_NEBULA", "nebula.generatorVersion", "Nebula generator version is required.");
    }

    /// <summary>
    /// Each version is compared against its exact supported value and reports its own error, so two
    /// wrong versions yield two errors.
    /// </summary>
    private static void ValidateVersions(
        int schemaVersion,
        int componentVersion,
        int paletteVersion,
        int semanticsVersion,
        string animationVersion,
        List<SkyValidationError> errors)
    {
        if (schemaVersion != 1) Add(errors, "UNKNOWN_SCHEMA_VERSION", "schemaVersion", "Unsupported recipe schema version.");
        // Component versions 1 and 2 are accepted. Galaxies, brararo, constellations and nebula
        // all require 2.
        if (componentVersion is not (1 or 2)) Add(errors, "UNKNOWN_COMPONENT_VERSION", "componentVersion", "Unsupported component version.");
        if (paletteVersion != 1) Add(errors, "UNKNOWN_PALETTE_VERSION", "paletteVersion", "Unsupported palette version.");
        if (semanticsVersion != 1) Add(errors, "UNKNOWN_SEMANTICS_VERSION", "semanticsVersion", "Unsupported semantics version.");
        // The comparison is ordinal, so any difference in case or whitespace makes the animation
        // version unsupported.
        if (!string.Equals(animationVersion, "sky-animation-v1", System.StringComparison.Ordinal))
            Add(errors, "UNKNOWN_ANIMATION_VERSION", "animationVersion", "Unsupported animation version.");
    }

    private static void ValidateBackground(SectorVisualRecipe recipe, List<SkyValidationError> errors, bool checkNumbers)
    {
        ValidateSmoothBackground(recipe.BackgroundProfile, recipe.SmoothBackground, errors, checkNumbers);
        // Modifier ids and landmark ids are each unique within their own list, compared ordinally
        // and case-sensitively. Because the two lists use separate sets, one id may appear in
        // both.
        var modifierIds = new HashSet<string>(System.StringComparer.Ordinal);
        for (var index = 0; index < recipe.BackgroundModifiers.Count; index++)
        {
            var value = recipe.BackgroundModifiers[index];
            // Short-circuiting means a blank id is never added to the set, and a duplicate fails
            // at its second occurrence rather than its first. Strength only has to be finite, so
            // it may be negative; direction and radius are checked only in a full pass.
            if (string.IsNullOrWhiteSpace(value.Id) || !modifierIds.Add(value.Id)
                || !System.Enum.IsDefined(value.Kind) || (checkNumbers && (!IsUnit(value.Direction)
                || !PositiveFinite(value.AngularRadius) || !double.IsFinite(value.Strength))))
                Add(errors, "INVALID_BACKGROUND", $"backgroundModifiers[{index}]", "Background modifier data is invalid.");
        }
        var landmarkIds = new HashSet<string>(System.StringComparer.Ordinal);
        for (var index = 0; index < recipe.BackgroundLandmarks.Count; index++)
        {
            var value = recipe.BackgroundLandmarks[index];
            // A landmark must name a non-blank provenance source id. Its direction is its only
            // numeric check.
            if (string.IsNullOrWhiteSpace(value.Id) || !landmarkIds.Add(value.Id)
                || !System.Enum.IsDefined(value.Kind)
                || string.IsNullOrWhiteSpace(value.ProvenanceSourceId) || (checkNumbers && !IsUnit(value.Direction)))
                Add(errors, "INVALID_BACKGROUND", $"backgroundLandmarks[{index}]", "Immutable landmark data is invalid.");
        }
    }

    private static void ValidateSmoothBackground(
        string backgroundProfile,
        SmoothBackground background,
        List<SkyValidationError> errors,
        bool checkNumbers)
    {
        // The smooth background's profile id must equal the recipe's background profile exactly.
        // An empty layer list is reported under the same error.
        if (!string.Equals(backgroundProfile, background.ProfileId, System.StringComparison.Ordinal)
            || background.Layers.Count == 0)
            Add(errors, "INVALID_BACKGROUND", "smoothBackground", "Background profile must match and contain at least one layer.");
        var ids = new HashSet<string>(System.StringComparer.Ordinal);
        for (var index = 0; index < background.Layers.Count; index++)
        {
            var layer = background.Layers[index];
            // A duplicate id or undefined kind adds one error and skips the numeric checks through
            // continue, so each layer gets at most one error.
            if (!ids.Add(layer.Id) || !System.Enum.IsDefined(layer.Kind))
            {
                Add(errors, "INVALID_BACKGROUND", $"smoothBackground.layers[{index}]",
                    "Background layers require unique ids, a unit direction and finite non-negative values.");
                continue;
            }
            if (!checkNumbers)
                continue;
            // Angular radius must be strictly positive, while intensity may be zero.
            if (IsUnit(layer.Direction) && PositiveFinite(layer.AngularRadius)
                && NonNegativeFinite(layer.Intensity) && layer.Color.IsFinite)
                continue;
            Add(errors, "INVALID_BACKGROUND", $"smoothBackground.layers[{index}]",
                    "Background layers require unique ids, a unit direction and finite non-negative values.");
        }
    }

    private static void ValidateFaintStars(FaintStarField field, List<SkyValidationError> errors)
    {
        // This runs only in a full pass. Equal minimum and maximum magnitudes are allowed, for
        // example 6 to 6, but a population of zero or less fails.
        if (field.PopulationCount <= 0 || !double.IsFinite(field.MinimumMagnitude)
            || !double.IsFinite(field.MaximumMagnitude) || field.MaximumMagnitude < field.MinimumMagnitude)
            Add(errors, "INVALID_FAINT_STAR_FIELD", "faintStars", "Faint-star population and magnitude interval are invalid.");
    }

    /// <summary>
    /// Internal, with checkNumbers defaulting to true, so other validators in the assembly can
    /// check an object list on its own. A first pass collects all ids, so a moon can name a parent
    /// that appears later in the list.
    /// </summary>
    internal static void ValidateCelestialObjects(
        IReadOnlyList<CelestialObject> celestialObjects,
        string animationVersion,
        List<SkyValidationError> errors,
        bool checkNumbers = true)
    {
        var identifiers = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var value in celestialObjects)
        {
            // Each repeat after the first adds one error, so an id used three times gives two
            // errors.
            if (!identifiers.Add(value.Id))
                Add(errors, "DUPLICATE_CELESTIAL_OBJECT", "celestialObjects", $"Celestial object '{value.Id}' is duplicated.");
        }

        for (var index = 0; index < celestialObjects.Count; index++)
        {
            var value = celestialObjects[index];
            var path = $"celestialObjects[{index}]";
            // Phase offset must lie in [0, 1): for example, 0.999 passes and 1.0 fails. Period may
            // be zero. Each object's animation version must match the recipe's own animation
            // version.
            if (string.IsNullOrWhiteSpace(value.Id)
                || !System.Enum.IsDefined(value.Archetype)
                || string.IsNullOrWhiteSpace(value.Emission.RadianceVersion)
                || !string.Equals(value.Animation.Version, animationVersion, System.StringComparison.Ordinal)
                || (checkNumbers && (!IsUnit(value.Direction)
                || !PositiveFinite(value.AngularRadius)
                || !NonNegativeFinite(value.Emission.TemperatureKelvin)
                || !value.Emission.LinearColor.IsFinite
                || !NonNegativeFinite(value.Emission.RelativeLuminosity)
                || !double.IsFinite(value.Animation.PhaseOffset01)
                || value.Animation.PhaseOffset01 < 0d
                || value.Animation.PhaseOffset01 >= 1d
                || !NonNegativeFinite(value.Animation.PeriodSeconds))))
            {
                Add(errors, "INVALID_CELESTIAL_OBJECT", path, "Celestial identity, direction, size or animation data is invalid.");
            }

            // Emission is supported when it uses radiance-v1 or matches the None profile, as
            // defined in IsSupportedEmission below.
            if (!IsSupportedEmission(value.Emission, checkNumbers))
                Add(errors, "UNKNOWN_RADIANCE_VERSION", path + ".emission.radianceVersion", "Unsupported radiance version.");
            // Because && binds tighter than ||, each line is one separate case. Planet data must
            // be present exactly when the archetype is Planet, and moon data exactly when it is
            // Moon.
            if (value.Archetype == CelestialArchetype.Planet && value.Planet is null
                || value.Archetype != CelestialArchetype.Planet && value.Planet is not null
                || value.Archetype == CelestialArchetype.Moon && value.Moon is null
                || value.Archetype != CelestialArchetype.Moon && value.Moon is not null)
            {
                Add(errors, "INVALID_CELESTIAL_OBJECT", path, "Planet and moon data must match the celestial archetype.");
            }
            // Appearance is allowed only on the three star kinds. Setting it on
            // another archetype is an error even in a structural pass, because only the numeric
            // part depends on checkNumbers.
            var hasInvalidAppearance = value.Appearance is not null
                && ((checkNumbers && !value.Appearance.IsValid())
                    || value.Archetype is not (CelestialArchetype.MainSequenceStar or CelestialArchetype.GiantStar or CelestialArchetype.Supergiant));
            if (hasInvalidAppearance)
                Add(errors, "INVALID_CELESTIAL_OBJECT", path + ".appearance", "Star appearance is invalid or set on a non-star object.");
            // The lookup uses the full id set from the first pass, so the order of objects in the
            // list does not matter.
            if (value.Moon is not null && !identifiers.Contains(value.Moon.ParentCelestialObjectId))
            {
                Add(errors, "MISSING_MOON_PARENT", path, "Moon parent does not exist in this recipe.");
            }
            if (value.Planet is not null)
            {
                if (string.IsNullOrWhiteSpace(value.Planet.SurfaceProfile)
                    || (checkNumbers && !NonNegativeFinite(value.Planet.AtmosphereDepth)))
                    Add(errors, "INVALID_CELESTIAL_OBJECT", path + ".planet", "Planet surface profile and atmosphere depth are invalid.");
                // Ring radii must be positive with the outer radius strictly larger, so inner 1.2
                // and outer 1.2 fails. Opacity must lie in [0, 1].
                for (var ringIndex = 0; ringIndex < value.Planet.Rings.Count; ringIndex++)
                {
                    var ring = value.Planet.Rings[ringIndex];
                    if (string.IsNullOrWhiteSpace(ring.MaterialProfile)
                        || (checkNumbers && (!PositiveFinite(ring.InnerRadius) || !PositiveFinite(ring.OuterRadius)
                           || ring.OuterRadius <= ring.InnerRadius || !IsUnit(ring.Normal)
                           || !NonNegativeFinite(ring.Opacity) || ring.Opacity > 1d)))
                        Add(errors, "INVALID_RING", $"{path}.planet.rings[{ringIndex}]", "Oriented ring data is invalid.");
                }
            }
            if (value.Moon is not null
                && (string.IsNullOrWhiteSpace(value.Moon.ParentCelestialObjectId)
                    || string.IsNullOrWhiteSpace(value.Moon.SurfaceProfile)))
                Add(errors, "INVALID_CELESTIAL_OBJECT", path + ".moon", "Moon parent and surface profile are required.");
        }
    }

    private static void ValidateLighting(SectorVisualRecipe recipe, List<SkyValidationError> errors, bool checkNumbers)
    {
        // The primary object is matched by exact ordinal id. This reference and the colour-grading
        // profile are checked in every pass.
        var primaryExists = recipe.CelestialObjects.FirstOrDefault(value =>
            string.Equals(value.Id, recipe.Lighting.PrimaryCelestialObjectId, System.StringComparison.Ordinal)) is not null;
        // Intensity, ambient colour, shadow strength in [0, 1], the optional trilight and a
        // non-negative optional shadow fill are checked only in a full pass. Every lighting
        // failure shares this single error.
        if (!primaryExists || !SkyColorGradingProfiles.IsKnown(recipe.Lighting.ColorGrading)
            || (checkNumbers && (!PositiveFinite(recipe.Lighting.PrimaryIntensity)
                || !recipe.Lighting.AmbientColor.IsFinite || !NonNegativeFinite(recipe.Lighting.ShadowStrength)
                || recipe.Lighting.ShadowStrength > 1d
                || (recipe.Lighting.AmbientTrilight is not null && !recipe.Lighting.AmbientTrilight.IsValid())
                || (recipe.Lighting.ShadowFill is { } fill && (!fill.IsFinite || fill.R < 0 || fill.G < 0 || fill.B < 0)))))
            Add(errors, "INVALID_SCENE_LIGHTING", "lighting", "Lighting must reference an existing celestial and use finite values.");
    }

    private static void ValidateComposition(SkyCompositionMetadata composition, List<SkyValidationError> errors, bool checkNumbers)
    {
        // Exposure must be positive, and background weight and accent limit must lie in [0, 1].
        // The version string check below runs in both passes and reports its own code.
        if (checkNumbers && (!PositiveFinite(composition.Exposure) || !NonNegativeFinite(composition.BackgroundWeight)
            || composition.BackgroundWeight > 1d || !NonNegativeFinite(composition.AccentLimit)
            || composition.AccentLimit > 1d))
            Add(errors, "INVALID_COMPOSITION", "composition", "Composition version, exposure and normalized weights must be finite and valid.");
        if (!string.Equals(composition.Version, "composition-v1", System.StringComparison.Ordinal))
            Add(errors, "UNKNOWN_COMPOSITION_VERSION", "composition.version", "Unsupported composition version.");
    }

    /// <summary>
    /// Validates versions and structural region data without numeric checks.
    /// </summary>
    public static SkyValidationResult ValidateRegionStructure(
        int schemaVersion,
        int componentVersion,
        int paletteVersion,
        int semanticsVersion,
        string animationVersion,
        string backgroundProfile,
        SmoothBackground background,
        SkyCompositionMetadata composition,
        int nebulaPaletteVersion,
        string nebulaGeneratorVersion,
        SkyProvenance provenance,
        ConstellationLayout? constellations,
        BraraRoParameters? braraRo)
    {
        // Every helper here runs in structural mode. ValidateNebulaRegion runs unconditionally, so
        // a component version below 2 always reports the nebula version error here.
        var errors = new List<SkyValidationError>();
        ValidateVersions(schemaVersion, componentVersion, paletteVersion, semanticsVersion,
            animationVersion, errors);
        ValidateSmoothBackground(backgroundProfile, background, errors, checkNumbers: false);
        ValidateComposition(composition, errors, checkNumbers: false);
        ValidateNebulaRegion(componentVersion, nebulaPaletteVersion, nebulaGeneratorVersion, errors);
        ValidateProvenance(provenance, errors);
        ValidateConstellations(constellations, componentVersion, errors, checkNumbers: false);
        ValidateBraraRo(braraRo, componentVersion, errors, checkNumbers: false);
        return new SkyValidationResult(errors);
    }

    private static void ValidateProvenance(SkyProvenance provenance, List<SkyValidationError> errors)
    {
        // Declared license ids are collected first so that each source's license can be looked up
        // ordinally.
        var licenseIds = new HashSet<string>(provenance.Licenses.Select(value => value.LicenseId), System.StringComparer.Ordinal);
        // At least one source and one license are required, with every listed field non-blank.
        // Every source's license must also be declared, and any failure adds one shared error.
        if (provenance.Sources.Count == 0 || provenance.Licenses.Count == 0
            || provenance.Licenses.Any(value => string.IsNullOrWhiteSpace(value.LicenseId) || string.IsNullOrWhiteSpace(value.NoticePath) || string.IsNullOrWhiteSpace(value.Usage))
            || provenance.Sources.Any(value => string.IsNullOrWhiteSpace(value.SourceId) || string.IsNullOrWhiteSpace(value.SourceVersion)
                || string.IsNullOrWhiteSpace(value.ContentIdentity) || string.IsNullOrWhiteSpace(value.OriginLocator)
                || string.IsNullOrWhiteSpace(value.LicenseId) || !licenseIds.Contains(value.LicenseId)))
            Add(errors, "INVALID_PROVENANCE", "provenance", "Every source needs identity, origin and a declared license.");
    }

    /// <summary>
    /// A direction counts as a unit vector when its squared length is within 1e-9 of 1. For
    /// example, a squared length of 1.0000000005 passes and 1.00001 fails.
    /// </summary>
    private static bool IsUnit(SkyDirection direction)
        => direction.IsFinite && System.Math.Abs(direction.SquaredMagnitude - 1d) <= 1e-9;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, radiance-v1 is accepted whatever its numbers. The
    /// None profile's version is accepted only if, in a full pass, temperature, colour and
    /// luminosity exactly equal None's values.
    /// </summary>
    private static bool IsSupportedEmission(CelestialEmissionProfile emission, bool checkNumbers)
        => string.Equals(emission.RadianceVersion, "radiance-v1", System.StringComparison.Ordinal)
            || string.Equals(emission.RadianceVersion, CelestialEmissionProfile.None.RadianceVersion, System.StringComparison.Ordinal)
            && (!checkNumbers || (emission.TemperatureKelvin == CelestialEmissionProfile.None.TemperatureKelvin
                && emission.LinearColor.Equals(CelestialEmissionProfile.None.LinearColor)
                && emission.RelativeLuminosity == CelestialEmissionProfile.None.RelativeLuminosity));

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    private static bool PositiveFinite(double value) => double.IsFinite(value) && value > 0d;
    /// <summary>
    /// Rejects NaN, infinities and negatives, but accepts zero.
    /// </summary>
    private static bool NonNegativeFinite(double value) => double.IsFinite(value) && value >= 0d;
    private static void Add(List<SkyValidationError> errors, string code, string path, string message)
        => errors.Add(new SkyValidationError(code, path, message));
}
