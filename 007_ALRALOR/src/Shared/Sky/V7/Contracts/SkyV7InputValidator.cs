/*
 * Validate checks a sky v7 input in stages: versions, then list sizes and missing entries, then
 * finite numbers, then unit directions, then value ranges and catalog lookups. A stage runs only
 * if the earlier ones left no errors. Later stages can therefore read list entries and
 * input.Stars, which the count stage has already required. Within a stage every problem is
 * collected, and the list is wrapped in a SkyValidationResult. Numbers and Directions are lazy
 * iterators of path and value pairs that feed the finite and unit-length stages.
 * ValidateRecipeStructure reuses the count, look and primary checks for a recipe, with the numeric
 * checks switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V7.Contracts;

using Math = System.Math;
public static class SkyV7InputValidator
{
    public const int MaxGalaxies = 2;
    public const int MaxCelestialObjects = 32;
    public const int MaxRingsPerPlanet = 8;
    public const double MaxStarDensity = 10;
    /// <summary>
    /// This is a tolerance on the squared length, not on the length. A direction of length 1 + 1e-9
    /// has a squared length of about 1 + 2e-9 and is rejected, while a length of 1 + 4e-10 gives
    /// about 1 + 8e-10 and passes.
    /// </summary>
    private const double UnitTolerance = 1e-9;

    public static SkyValidationResult Validate(SkyV7Input input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        var errors = new List<SkyValidationError>();
        // Versions are checked first, and all four mismatches are reported together. If any
        // version is wrong, nothing else in the input is examined, so schema 2 with a null star
        // field yields only the schema error.
        ValidateVersions(input.SchemaVersion, input.GeneratorVersion, input.SpeedSetVersion, input.StarAlgorithmVersion, errors);
        if (errors.Count == 0)
            ValidateCounts(input, errors);
        if (errors.Count == 0)
            ValidateFinite(input, errors);
        if (errors.Count == 0)
            ValidateDirections(input, errors);
        if (errors.Count == 0)
            ValidateMeaning(input, errors);
        return new SkyValidationResult(errors);
    }

    public static SkyValidationResult ValidateVersions(int schema, int generator, int speedSet, int starAlgorithm)
    {
        var errors = new List<SkyValidationError>();
        ValidateVersions(schema, generator, speedSet, starAlgorithm, errors);
        return new SkyValidationResult(errors);
    }

    private static void ValidateVersions(int schema, int generator, int speedSet,
        int starAlgorithm, List<SkyValidationError> errors)
    {
        // Only the exact values 1, 2, 1 and 1 are accepted, and there is no range of compatible
        // versions.
        if (schema != 1)
            Add(errors, "SKY_V7_UNKNOWN_SCHEMA_VERSION", "schemaVersion",
                $"Unknown sky v7 input schema version {schema}.");
        if (generator != 2)
            Add(errors, "SKY_V7_UNKNOWN_GENERATOR_VERSION", "generatorVersion",
                $"Unknown sky v7 generator version {generator}.");
        if (speedSet != 1)
            Add(errors, "SKY_V7_UNKNOWN_SPEED_SET_VERSION", "speedSetVersion",
                $"Unknown speed set version {speedSet}.");
        if (starAlgorithm != 1)
            Add(errors, "SKY_V7_UNKNOWN_STAR_ALGORITHM_VERSION", "starAlgorithmVersion",
                $"Unknown star algorithm version {starAlgorithm}.");
    }

    private static void ValidateCounts(SkyV7Input input, List<SkyValidationError> errors)
    {
        // Besides the size limits, this stage requires a star field, because Numbers and
        // ValidateMeaning read input.Stars without a null test.
        ValidateSceneCounts(input.Galaxies, input.CelestialObjects, errors);
        if (input.Stars == null)
            Add(errors, "SKY_V7_INVALID_STARS", "stars", "Star field is required.");
    }

    /// <summary>
    /// Структурные предусловия сцены рецепта, без численных проверок.
    /// </summary>
    internal static SkyValidationResult ValidateRecipeStructure(SectorVisualRecipe recipe,
        SkyV7Look look, SkyV7Wings wings)
    {
        // Unlike in Validate, these three checks are not gated, so count, look and primary errors
        // can appear together. Passing checkNumbers false skips the wings ranges and the primary's
        // temperature.
        var errors = new List<SkyValidationError>();
        ValidateSceneCounts(recipe.Galaxies, recipe.CelestialObjects, errors);
        ValidateLook(recipe.Nebula.Dna, look, wings, errors, checkNumbers: false);
        ValidatePrimary(recipe.CelestialObjects, recipe.Lighting.PrimaryCelestialObjectId,
            errors, checkNumbers: false);
        return new SkyValidationResult(errors);
    }

    private static void ValidateSceneCounts(IReadOnlyList<GalaxyComponent> galaxies,
        IReadOnlyList<CelestialObject> celestialObjects, List<SkyValidationError> errors)
    {
        // The size limits do not stop the loops below, so an oversized list still has every entry
        // checked for null and for too many rings.
        if (galaxies.Count > MaxGalaxies)
            Add(errors, "SKY_V7_INVALID_COUNT", "galaxies",
                $"At most {MaxGalaxies} galaxies per sector.");
        if (celestialObjects.Count > MaxCelestialObjects)
            Add(errors, "SKY_V7_INVALID_COUNT", "celestialObjects",
                $"At most {MaxCelestialObjects} celestial objects per sector.");
        for (int i = 0; i < celestialObjects.Count; i++)
        {
            // A missing object is reported and skipped, so the planet access below is never
            // reached on null. It shares the count error code.
            if (celestialObjects[i] == null)
            {
                Add(errors, "SKY_V7_INVALID_COUNT", $"celestialObjects[{i}]",
                    "Celestial object is missing.");
                continue;
            }

            var planet = celestialObjects[i].Planet;
            if (planet != null && planet.Rings.Count > MaxRingsPerPlanet)
                Add(errors, "SKY_V7_INVALID_COUNT", $"celestialObjects[{i}].planet.rings",
                    $"At most {MaxRingsPerPlanet} rings per planet.");
        }
        for (int i = 0; i < galaxies.Count; i++)
            if (galaxies[i] == null)
                Add(errors, "SKY_V7_INVALID_COUNT", $"galaxies[{i}]", "Galaxy is missing.");
    }

    private static void ValidateFinite(SkyV7Input input, List<SkyValidationError> errors)
    {
        // This stage runs only after the count stage found no missing entries, and the iterator
        // relies on that when it reads each galaxy and celestial object.
        foreach ((string path, double value) in Numbers(input))
            if (!double.IsFinite(value))
                Add(errors, "SKY_V7_NON_FINITE_NUMBER", path, "NaN or infinity is not a sky value.");
    }

    private static void ValidateDirections(SkyV7Input input, List<SkyValidationError> errors)
    {
        // Comparing the squared magnitude avoids a square root; UnitTolerance sets how close to 1
        // it must be.
        foreach ((string path, SkyDirection direction) in Directions(input))
            if (Math.Abs(direction.SquaredMagnitude - 1.0) > UnitTolerance)
                Add(errors, "SKY_V7_NON_UNIT_DIRECTION", path, "Direction must be a unit vector.");
    }

    /// <summary>
    /// Yields every number that must be finite, each with a dotted path for the error. Wings,
    /// shape, illuminator, appearance and planet parts are optional and skipped when null.
    /// Galaxies, stars and each object's emission and animation are read unconditionally.
    /// </summary>
    private static IEnumerable<(string Path, double Value)> Numbers(SkyV7Input input)
    {
        var wings = input.Wings;
        if (wings != null)
        {
            yield return ("wings.lobeSeparation", wings.LobeSeparation);
            yield return ("wings.gain", wings.Gain);
            yield return ("wings.formScale", wings.FormScale);
            yield return ("wings.tiltDegrees", wings.TiltDegrees);
        }
        var shape = input.Shape;
        if (shape != null)
            foreach (var pair in new (string Name, double? Value)[]
            {
                ("azimuthDegrees", shape.AzimuthDegrees),
                ("elevationDegrees", shape.ElevationDegrees),
                ("distance", shape.Distance),
                ("edgeAngleDegrees", shape.EdgeAngleDegrees),
                ("bendAmplitude", shape.BendAmplitude),
                ("bendHalfWaves", shape.BendHalfWaves),
            })
                if (pair.Value is double shapeValue)
                    yield return ($"shape.{pair.Name}", shapeValue);
        var illuminator = input.Illuminator;
        if (illuminator != null)
            yield return ("illuminator.temperatureKelvin", illuminator.TemperatureKelvin);
        for (int i = 0; i < input.Galaxies.Count; i++)
        {
            var galaxy = input.Galaxies[i];
            yield return ($"galaxies[{i}].angularSizeDegrees", galaxy.AngularSizeDegrees);
            yield return ($"galaxies[{i}].inclinationDegrees", galaxy.InclinationDegrees);
            yield return ($"galaxies[{i}].positionAngleDegrees", galaxy.PositionAngleDegrees);
            yield return ($"galaxies[{i}].brightness", galaxy.Brightness);
        }
        yield return ("stars.density", input.Stars.Density);
        yield return ("stars.hotFraction", input.Stars.HotFraction);
        for (int i = 0; i < input.CelestialObjects.Count; i++)
        {
            var celestial = input.CelestialObjects[i];
            string path = $"celestialObjects[{i}]";
            yield return (path + ".angularRadius", celestial.AngularRadius);
            yield return (path + ".emission.temperatureKelvin", celestial.Emission.TemperatureKelvin);
            // All three channels share one path, so a colour with NaN in two channels gives two
            // errors with the same path and no channel name.
            foreach (double value in Channels(celestial.Emission.LinearColor))
                yield return (path + ".emission.linearColor", value);
            yield return (path + ".emission.relativeLuminosity", celestial.Emission.RelativeLuminosity);
            yield return (path + ".animation.phaseOffset01", celestial.Animation.PhaseOffset01);
            yield return (path + ".animation.periodSeconds", celestial.Animation.PeriodSeconds);
            var appearance = celestial.Appearance;
            if (appearance != null)
            {
                foreach (double value in appearance.Values())
                    yield return (path + ".appearance", value);
                var authored = appearance.AuthoredColor;
                if (authored is SkyColor color)
                    foreach (double value in Channels(color))
                        yield return (path + ".appearance.authoredColor", value);
            }
            var planet = celestial.Planet;
            if (planet != null)
            {
                yield return (path + ".planet.atmosphereDepth", planet.AtmosphereDepth);
                for (int r = 0; r < planet.Rings.Count; r++)
                {
                    var ring = planet.Rings[r];
                    yield return ($"{path}.planet.rings[{r}].innerRadius", ring.InnerRadius);
                    yield return ($"{path}.planet.rings[{r}].outerRadius", ring.OuterRadius);
                    yield return ($"{path}.planet.rings[{r}].opacity", ring.Opacity);
                }
            }
        }
        // Direction components come last. A NaN direction is therefore caught here as non-finite,
        // and because that error stops the staging, the unit-length stage never sees it.
        foreach ((string path, SkyDirection direction) in Directions(input))
            foreach (double value in new double[] { direction.X, direction.Y, direction.Z })
                yield return (path, value);
    }

    /// <summary>
    /// The illuminator direction is yielded only when there is an illuminator. Each galaxy and
    /// celestial object always yields one direction, and each ring of a planet adds its normal.
    /// </summary>
    private static IEnumerable<(string Path, SkyDirection Direction)> Directions(SkyV7Input input)
    {
        if (input.Illuminator != null)
            yield return ("illuminator.direction", input.Illuminator.Direction);
        for (int i = 0; i < input.Galaxies.Count; i++)
            yield return ($"galaxies[{i}].direction", input.Galaxies[i].Direction);
        for (int i = 0; i < input.CelestialObjects.Count; i++)
        {
            var celestial = input.CelestialObjects[i];
            yield return ($"celestialObjects[{i}].direction", celestial.Direction);
            var planet = celestial.Planet;
            if (planet == null)
                continue;
            for (int r = 0; r < planet.Rings.Count; r++)
                yield return ($"celestialObjects[{i}].planet.rings[{r}].normal",
                    planet.Rings[r].Normal);
        }
    }

    private static double[] Channels(SkyColor c) => new[] { c.R, c.G, c.B };

    /// <summary>
    /// All checks in this last stage run and accumulate. By now every number is finite, so NaN
    /// cannot slip past the range tests as a false comparison.
    /// </summary>
    private static void ValidateMeaning(SkyV7Input input, List<SkyValidationError> errors)
    {
        // Enum.IsDefined rejects an integer cast to NebulaDna that matches no named member.
        if (!Enum.IsDefined(typeof(NebulaDna), input.Dna))
            Add(errors, "SKY_V7_UNKNOWN_NEBULA_DNA", "dna", "Unknown nebula DNA archetype.");
        ValidateLook(input.Dna, input.Look, input.Wings, errors, checkNumbers: true);
        if (!NebulaPaletteCatalog.TryGet(input.PaletteCatalogVersion, input.FamilyId, out _))
            Add(errors, "SKY_V7_UNKNOWN_PALETTE", "familyId",
                "Nebula family is not in the palette catalog version.");
        if (input.Shape != null && !input.Shape.IsValid())
            Add(errors, "SKY_V7_INVALID_SHAPE", "shape",
                "Nebula azimuth, elevation, distance, edge angle or bend are out of range.");
        if (input.Illuminator != null && !input.Illuminator.IsValid())
            Add(errors, "SKY_V7_INVALID_ILLUMINATOR", "illuminator",
                "Nebula illuminator needs a positive temperature.");
        for (int i = 0; i < input.Galaxies.Count; i++)
            if (!input.Galaxies[i].IsValid())
                Add(errors, "SKY_V7_INVALID_GALAXIES", $"galaxies[{i}]",
                    "Galaxy kind, angular size, inclination, position angle or brightness are out of range.");
        // Density must lie in (0, MaxStarDensity] and the hot fraction in [0, 1]. A density of 0
        // fails, 10 passes and 10.5 fails; a hot fraction of 1 passes and -0.1 fails.
        if (!(input.Stars.Density > 0) || input.Stars.Density > MaxStarDensity
            || !(input.Stars.HotFraction >= 0 && input.Stars.HotFraction <= 1))
            Add(errors, "SKY_V7_INVALID_STARS", "stars",
                "Star density must be positive and the hot fraction within 0…1.");
        SectorVisualRecipeValidator.ValidateCelestialObjects(
            input.CelestialObjects, "sky-animation-v1", errors, checkNumbers: true);
        ValidatePrimary(input.CelestialObjects, input.PrimaryCelestialObjectId, errors,
            checkNumbers: true);
        // One error code covers three cases, with the middle test parsed as (SpeedSetId ==
        // "recipe") != (Doppler != null). The cases are an unknown set, a mismatch ("recipe"
        // without Doppler data, or another id with it), and Doppler data that is itself invalid.
        if (!SkyV7SpeedSets.IsKnown(input.SpeedSetVersion, input.SpeedSetId)
            || input.SpeedSetId == "recipe" != (input.Doppler != null)
            || (input.Doppler != null && !input.Doppler.IsValid()))
            Add(errors, "SKY_V7_UNKNOWN_SPEED_SET", "speedSetId", "Unknown speed effect set.");
    }

    private static void ValidateLook(NebulaDna dna, SkyV7Look look, SkyV7Wings wings,
        List<SkyValidationError> errors, bool checkNumbers)
    {
        // The Archetype look must come without wings, and BipolarWings needs wings plus one of
        // three DNA archetypes. Any other enum value is an error.
        switch (look)
        {
            case SkyV7Look.Archetype:
                if (wings != null)
                    Add(errors, "SKY_V7_INVALID_LOOK", "wings",
                        "Wings parameters belong to the bipolar wings look only.");
                break;
            case SkyV7Look.BipolarWings:
                if (wings == null)
                    Add(errors, "SKY_V7_INVALID_LOOK", "wings", "Bipolar wings look needs wings parameters.");
                else if (checkNumbers && !(wings.LobeSeparation >= 0 && wings.Gain > 0
                    && wings.FormScale > 0 && wings.TiltDegrees >= -180 && wings.TiltDegrees <= 180))
                    Add(errors, "SKY_V7_INVALID_LOOK", "wings",
                        "Wings lobe separation, gain, form scale or tilt are out of range.");
                // The DNA test runs even when wings are missing, so one input can get both a wings
                // error and a look error.
                if (dna != NebulaDna.PeriodicDustShells && dna != NebulaDna.ReflectionMist
                    && dna != NebulaDna.PlanetaryShell)
                    Add(errors, "SKY_V7_INVALID_LOOK", "look",
                        "Bipolar wings need an archetype with the v4 form frame.");
                break;
            default:
                Add(errors, "SKY_V7_INVALID_LOOK", "look", "Unknown sky v7 look.");
                break;
        }
    }

    private static void ValidatePrimary(IReadOnlyList<CelestialObject> celestialObjects,
        string primaryId, List<SkyValidationError> errors, bool checkNumbers)
    {
        // With no celestial objects, the primary id must be null or empty, and the star checks
        // below are skipped.
        if (celestialObjects.Count == 0)
        {
            if (!string.IsNullOrEmpty(primaryId))
                Add(errors, "SKY_V7_INVALID_PRIMARY_CELESTIAL", "primaryCelestialObjectId",
                    "Primary celestial object without celestial objects.");
            return;
        }
        // Takes the first object whose Id matches ordinally, so a difference in case means no
        // match. Null entries are skipped.
        var archetype = celestialObjects.FirstOrDefault(o => o != null && string.Equals(o.Id, primaryId, StringComparison.Ordinal));
        // The match must be one of five star kinds, and with checkNumbers its emission temperature
        // must be above 0. A missing match, any other archetype or a zero temperature all give the
        // same error.
        if (archetype == null || archetype.Archetype is not (CelestialArchetype.MainSequenceStar or CelestialArchetype.GiantStar
            or CelestialArchetype.Supergiant or CelestialArchetype.NeutronStar or CelestialArchetype.BlackHole)
            || (checkNumbers && !(archetype.Emission.TemperatureKelvin > 0)))
            Add(errors, "SKY_V7_INVALID_PRIMARY_CELESTIAL", "primaryCelestialObjectId",
                "Primary celestial object must be a star with a temperature from this input.");
    }

    private static void Add(List<SkyValidationError> errors, string code, string path, string message)
        => errors.Add(new SkyValidationError(code, path, message));
}
