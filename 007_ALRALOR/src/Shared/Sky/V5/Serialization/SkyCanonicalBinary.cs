/*
 * Turns a sector sky recipe, or parts of it, into canonical byte arrays, so that equal content
 * always gives equal bytes whatever order its lists arrive in. FullRecipe writes every part.
 * SmoothProjection, StarProjection, CelestialProjection and StarCatalogProjection each write a
 * fixed subset. Every entry point runs through Write, which hands a CanonicalWriter over a
 * MemoryStream to a callback. Most lists are sorted by ordinal keys before writing, and optional
 * values carry a presence flag or a section marker. CanonicalWriter fixes the encoding of each
 * primitive: little-endian fixed-width numbers, negative zero folded to zero, and strict UTF-8
 * strings with a 4-byte length prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Serialization;

internal static class SkyCanonicalBinary
{
    /// <summary>
    /// FullRecipe writes these one-byte tags in ascending order (1 illuminator, 2 presentation, 3
    /// shadow fill, 4 Doppler), each just before its own trailing section, and an absent section
    /// writes neither its tag nor its body.
    /// </summary>
    internal const byte PresentationSectionMarker = 2;
    internal const byte ShadowFillSectionMarker = 3;
    internal const byte DopplerSectionMarker = 4;
    internal const byte NebulaIlluminatorSectionMarker = 1;

    /// <summary>
    /// Field order here is the format, so moving, adding or dropping a call changes the bytes of
    /// every recipe. The version and seed header comes first, then the sorted component lists, then
    /// the component-version-2 blocks, then the marker-tagged optional sections.
    /// </summary>
    internal static byte[] FullRecipe(SectorVisualRecipe recipe) =>
        Write(writer =>
        {
            writer.Int(recipe.SchemaVersion); writer.Int(recipe.ComponentVersion);
            writer.Int(recipe.PaletteVersion); writer.Int(recipe.SemanticsVersion);
            writer.String(recipe.AnimationVersion); writer.String(recipe.ScopeKey);
            writer.ULong(recipe.RegionSeed); writer.ULong(recipe.SectorSeed);
            writer.String(recipe.RecipeRevision); writer.String(recipe.BackgroundProfile);
            WriteSmooth(writer, recipe); WriteFaint(writer, recipe.FaintStars);
            WriteCatalog(writer, recipe.BrightStars); WriteCelestials(writer, recipe.CelestialObjects);
            WriteLandmarks(writer, recipe.BackgroundLandmarks); WriteModifiers(writer, recipe.BackgroundModifiers);
            WriteLighting(writer, recipe.Lighting);
            WriteComposition(writer, recipe.Composition);
            WriteProvenance(writer, recipe.Provenance);
            // These four blocks, and the illuminator section below, write nothing unless the
            // component version is 2, so for other versions the provenance bytes are followed
            // directly by any marker sections.
            WriteNebula(writer, recipe); WriteConstellations(writer, recipe);
            WriteBraraRo(writer, recipe);
            WriteGalaxies(writer, recipe);
            WriteNebulaIlluminatorSection(writer, recipe);
            // The presentation section is only written when it would carry content;
            // CelestialProjection writes the same body unconditionally and without a marker.
            if (HasPresentation(recipe))
            {
                writer.Byte(PresentationSectionMarker);
                WritePresentation(writer, recipe);
            }
            WriteShadowFillSection(writer, recipe);
            if (recipe.Doppler is not null)
            {
                writer.Byte(DopplerSectionMarker);
                WriteDoppler(writer, recipe.Doppler);
            }
        });


    /// <summary>
    /// Knots are written in list order, not sorted, and each takes five doubles. For example, two
    /// knots give a 4-byte count plus 80 bytes.
    /// </summary>
    internal static void WriteDoppler(CanonicalWriter w, DopplerRecipe profile)
    {
        w.String(profile.Id); w.Int(profile.Version);
        w.Bool(profile.Rollback);
        // Count checks the value against SkyCanonicalBounds before its four bytes are written.
        w.Count(profile.Knots.Count);
        foreach (var knot in profile.Knots)
        {
            w.Double(knot.Log2D); w.Double(knot.Red); w.Double(knot.Green);
            w.Double(knot.Blue); w.Double(knot.Gain);
        }
    }

    // Bodies receiving no celestial key light keep their base tone rather than
    // going black.
    private static void WriteShadowFillSection(
        CanonicalWriter writer,
        SectorVisualRecipe recipe)
    {
        // ShadowFill is a nullable value, so Value is read only after the null check below.
        var fill = recipe.Lighting.ShadowFill;
        if (fill is null)
        {
            return;
        }
        writer.Byte(ShadowFillSectionMarker);
        writer.Color(fill.Value);
    }


    /// <summary>
    /// Writes marker 1, three direction doubles and the temperature (33 bytes) only when the nebula
    /// has a dedicated illuminator and the component version is 2. It has no presence flag: absence
    /// leaves no bytes.
    /// </summary>
    private static void WriteNebulaIlluminatorSection(
        CanonicalWriter writer,
        SectorVisualRecipe recipe)
    {
        var illuminator = recipe.Nebula?.Illuminator;
        if (illuminator is null || !HasNebulaSection(recipe.ComponentVersion))
        {
            return;
        }

        writer.Byte(NebulaIlluminatorSectionMarker);
        writer.Direction(illuminator.Direction);
        writer.Double(illuminator.TemperatureKelvin);
    }

    /// <summary>
    /// Each galaxy takes 65 bytes (kind byte, 24-byte direction, four doubles, 8-byte seed).
    /// Galaxies are written in list order with no sorting, so reordering them changes the bytes.
    /// </summary>
    private static void WriteGalaxies(
        CanonicalWriter writer,
        SectorVisualRecipe recipe)
    {
        if (!HasNebulaSection(recipe.ComponentVersion))
        {
            return;
        }

        writer.Count(recipe.Galaxies.Count);
        foreach (var galaxy in recipe.Galaxies)
        {
            writer.Byte((byte)galaxy.Kind);
            writer.Direction(galaxy.Direction);
            writer.Double(galaxy.AngularSizeDegrees);
            writer.Double(galaxy.InclinationDegrees);
            writer.Double(galaxy.PositionAngleDegrees);
            writer.Double(galaxy.Brightness);
            writer.ULong(galaxy.Seed);
        }
    }

    private static void WriteBraraRo(
        CanonicalWriter writer,
        SectorVisualRecipe recipe)
    {
        if (!HasNebulaSection(recipe.ComponentVersion))
        {
            return;
        }

        var braraRo = recipe.BraraRo;
        // The presence flag is written even when the value is null, so a missing brararo still
        // takes one byte.
        writer.Bool(braraRo is not null);
        if (braraRo is null)
        {
            return;
        }

        // The seven fields are written in this fixed order with no per-field flags, so every
        // present brararo adds exactly 1 + 5·8 + 1 + 4 = 46 bytes.
        writer.Double(braraRo.ColdDustShare);
        writer.Double(braraRo.FloorGlow);
        writer.Double(braraRo.FloorGlowWarmAddition);
        writer.Double(braraRo.GlowThreshold);
        writer.Double(braraRo.GlowWeight);
        writer.Bool(braraRo.GlowInWebGl);
        writer.Int(braraRo.WebGlComponentDivisor);
    }

    /// <summary>
    /// Covers the background-shaped parts of the recipe and leaves out animation version, recipe
    /// revision, stars, celestial objects, lighting and provenance. A change to any of those leaves
    /// this projection's bytes unchanged.
    /// </summary>
    internal static byte[] SmoothProjection(SectorVisualRecipe recipe) =>
        Write(writer =>
        {
            writer.Int(recipe.SchemaVersion); writer.Int(recipe.ComponentVersion);
            writer.Int(recipe.PaletteVersion); writer.Int(recipe.SemanticsVersion);
            writer.String(recipe.ScopeKey); writer.ULong(recipe.RegionSeed);
            writer.ULong(recipe.SectorSeed); writer.String(recipe.BackgroundProfile);
            WriteSmooth(writer, recipe);
            WriteModifiers(writer, recipe.BackgroundModifiers);
            WriteComposition(writer, recipe.Composition);
            WriteNebula(writer, recipe);
            // The && binds tighter than the pattern's or, so the version check applies only to the
            // SerpentineVeil branch. PlanetaryShell, ReflectionMist and PeriodicDustShells write the illuminator whatever the
            // component version.
            if (recipe.Nebula?.Dna is NebulaDna.PlanetaryShell or NebulaDna.ReflectionMist
                or NebulaDna.PeriodicDustShells or NebulaDna.SerpentineVeil && HasNebulaSection(recipe.ComponentVersion))
            {
                // Unlike the marker section in FullRecipe, this form always writes a presence flag
                // and can fall back to the primary celestial object's direction and temperature.
                WriteIlluminator(writer, recipe);
            }
            WriteConstellations(writer, recipe);
            WriteGalaxies(writer, recipe);
        });

    /// <summary>
    /// Nebula, constellations, brararo, galaxies and the illuminator section exist only for
    /// component version 2. Any other version, including higher ones, writes none of them.
    /// </summary>
    internal static bool HasNebulaSection(int componentVersion) =>
        componentVersion == 2;

    /// <summary>
    /// The layout is a presence flag, DNA byte, palette catalog version, family id, generator
    /// version, an optional shape seed, then an optional shape of flagged doubles. Each early
    /// return stops after its flag, so a null nebula costs one byte.
    /// </summary>
    private static void WriteNebula(CanonicalWriter writer, SectorVisualRecipe recipe)
    {
        if (!HasNebulaSection(recipe.ComponentVersion)) return;
        var nebula = recipe.Nebula; writer.Bool(nebula is not null); if (nebula is null) return;
        writer.Byte((byte)nebula.Dna); writer.Int(nebula.PaletteCatalogVersion);
        writer.String(nebula.FamilyId); writer.String(nebula.GeneratorVersion);
        writer.Bool(nebula.ShapeSeed.HasValue);
        if (nebula.ShapeSeed.HasValue) writer.ULong(nebula.ShapeSeed.Value);
        var shape = nebula.Shape; writer.Bool(shape is not null); if (shape is null) return;
        // Each nullable field writes a flag byte and, if set, eight more bytes. For example, an
        // azimuth of 30 with the other three null gives 9 + 1 + 1 + 1 = 12 bytes.
        foreach (double? value in new[]
        {
            shape.AzimuthDegrees, shape.ElevationDegrees, shape.Distance, shape.EdgeAngleDegrees,
        })
        {
            writer.Bool(value.HasValue);
            if (value.HasValue) writer.Double(value.Value);
        }
        // Bend fields belong to the format only for SerpentineVeil. For other DNA kinds they are
        // skipped even when set, so they cannot change those recipes' bytes.
        if (nebula.Dna is not NebulaDna.SerpentineVeil)
        {
            return;
        }

        foreach (double? value in new[] { shape.BendAmplitude, shape.BendHalfWaves })
        {
            writer.Bool(value.HasValue);
            if (value.HasValue) writer.Double(value.Value);
        }
    }

    /// <summary>
    /// Both branches write the same shape: a true flag, X, Y, Z and a temperature. A dedicated
    /// illuminator takes precedence. Otherwise the first celestial object, in list order, whose Id
    /// equals the lighting's primary id by ordinal comparison supplies the values. With neither,
    /// only a false flag is written.
    /// </summary>
    private static void WriteIlluminator(CanonicalWriter writer, SectorVisualRecipe recipe)
    {
        var dedicated = recipe.Nebula?.Illuminator;
        if (dedicated is not null)
        {
            writer.Bool(true);
            writer.Double(dedicated.Direction.X); writer.Double(dedicated.Direction.Y);
            writer.Double(dedicated.Direction.Z); writer.Double(dedicated.TemperatureKelvin);
            return;
        }
        CelestialObject? star = null;
        // Lighting and CelestialObjects are null-checked here, unlike in the other writers, which
        // read them directly.
        if (recipe.Lighting is not null && recipe.CelestialObjects is not null)
        {
            foreach (var candidate in recipe.CelestialObjects)
            {
                if (string.Equals(candidate.Id, recipe.Lighting.PrimaryCelestialObjectId, StringComparison.Ordinal))
                {
                    star = candidate;
                    break;
                }
            }
        }

        writer.Bool(star is not null);
        if (star is null) return;
        writer.Double(star.Direction.X); writer.Double(star.Direction.Y);
        writer.Double(star.Direction.Z); writer.Double(star.Emission.TemperatureKelvin);
    }

    /// <summary>
    /// Written only for component version 2. After the presence flag come three ints, four doubles
    /// and the figures enum as one byte.
    /// </summary>
    private static void WriteConstellations(CanonicalWriter writer, SectorVisualRecipe recipe)
    {
        if (!HasNebulaSection(recipe.ComponentVersion)) return;
        var layout = recipe.Constellations; writer.Bool(layout is not null); if (layout is null) return;
        writer.Int(layout.GroupCount); writer.Int(layout.MinStars); writer.Int(layout.MaxStars);
        writer.Double(layout.MagnitudeLimit); writer.Double(layout.MinSpacingDegrees);
        writer.Double(layout.MaxSpacingDegrees); writer.Double(layout.MinGroupSeparationDegrees);
        writer.Byte((byte)layout.Figures);
    }

    /// <summary>
    /// The header omits palette version and animation version, and its bytes change only with the
    /// bright star catalog and these three versions and scope key.
    /// </summary>
    internal static byte[] StarProjection(SectorVisualRecipe recipe) =>
        Write(writer =>
        {
            writer.Int(recipe.SchemaVersion); writer.Int(recipe.ComponentVersion);
            writer.Int(recipe.SemanticsVersion); writer.String(recipe.ScopeKey);
            WriteCatalog(writer, recipe.BrightStars);
        });

    /// <summary>
    /// Presentation is written here without its marker, but the shadow fill keeps marker 3, so both
    /// the section form and the flagged form appear in one projection.
    /// </summary>
    internal static byte[] CelestialProjection(SectorVisualRecipe recipe) =>
        Write(writer =>
        {
            writer.Int(recipe.SchemaVersion); writer.Int(recipe.ComponentVersion);
            writer.Int(recipe.SemanticsVersion); writer.String(recipe.AnimationVersion);
            writer.String(recipe.ScopeKey); WriteCelestials(writer, recipe.CelestialObjects);
            WriteLighting(writer, recipe.Lighting);
            WritePresentation(writer, recipe);
            WriteShadowFillSection(writer, recipe);
            // The return leaves only the lambda; Write still flushes and returns the bytes written
            // so far, ending with a false flag.
            var nebula = recipe.Nebula; writer.Bool(nebula is not null); if (nebula is null) return;
            writer.Int(nebula.PaletteCatalogVersion); writer.String(nebula.FamilyId);
        });

    // Keyed appearance serialization, shared by FullRecipe and CelestialProjection.
    // Keys sort Ordinal so the bytes do not depend on the input order.
    private static void WritePresentation(CanonicalWriter writer, SectorVisualRecipe recipe)
    {
        // OrderBy is stable, so objects that share an Id keep their input order relative to each
        // other.
        var objects = recipe.CelestialObjects
            .Where(o => o.Appearance is not null)
            .OrderBy(o => o.Id, StringComparer.Ordinal)
            .ToArray();
        writer.Count(objects.Length);
        foreach (var obj in objects)
        {
            writer.String(obj.Id);
            // The appearance values are written with no count prefix, in the order Values() yields
            // them.
            foreach (var value in obj.Appearance!.Values())
            {
                writer.Double(value);
            }
            writer.Bool(obj.Appearance.AuthoredColor.HasValue);
            if (obj.Appearance.AuthoredColor.HasValue)
            {
                writer.Color(obj.Appearance.AuthoredColor.Value);
            }
        }

        // A null ColorGrading reaches String as an empty string, so null and "" give identical
        // bytes.
        var trilight = recipe.Lighting.AmbientTrilight;
        writer.Bool(trilight is not null);
        if (trilight is not null)
        {
            writer.Color(trilight.Sky);
            writer.Color(trilight.Equator);
            writer.Color(trilight.Ground);
        }
        writer.String(recipe.Lighting.ColorGrading);
    }

    /// <summary>
    /// Mirrors what WritePresentation would emit. When this is false, WritePresentation would still
    /// write a zero count, a false flag and an empty string (9 bytes), which FullRecipe leaves out.
    /// </summary>
    internal static bool HasPresentation(SectorVisualRecipe recipe) =>
        recipe.CelestialObjects.Any(o => o.Appearance is not null)
        || recipe.Lighting.AmbientTrilight is not null
        || !string.IsNullOrEmpty(recipe.Lighting.ColorGrading);

    internal static byte[] StarCatalogProjection(BrightStarCatalog catalog) =>
        Write(writer => WriteCatalog(writer, catalog));

    /// <summary>
    /// The writer leaves the stream open and is flushed and disposed before ToArray, so the
    /// returned array holds every byte the callback wrote.
    /// </summary>
    internal static byte[] Write(Action<CanonicalWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new CanonicalWriter(stream))
        {
            write(writer);
            writer.Flush();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Layers are sorted by Id, then by every other written field, so two layers sharing an Id
    /// still land in an order fixed by their content rather than by input position.
    /// </summary>
    private static void WriteSmooth(CanonicalWriter writer, SectorVisualRecipe recipe)
    {
        writer.String(recipe.SmoothBackground.ProfileId); writer.ULong(recipe.SmoothBackground.Seed);
        writer.Count(recipe.SmoothBackground.Layers.Count);
        foreach (var layer in recipe.SmoothBackground.Layers.OrderBy(value => value.Id, StringComparer.Ordinal)
            .ThenBy(value => value.Kind).ThenBy(value => value.Direction.X).ThenBy(value => value.Direction.Y)
            .ThenBy(value => value.Direction.Z).ThenBy(value => value.AngularRadius).ThenBy(value => value.Intensity)
            .ThenBy(value => value.Color.R).ThenBy(value => value.Color.G).ThenBy(value => value.Color.B))
        {
            writer.String(layer.Id); writer.Byte((byte)layer.Kind); writer.Direction(layer.Direction);
            writer.Double(layer.AngularRadius); writer.Double(layer.Intensity); writer.Color(layer.Color);
        }
    }

    /// <summary>
    /// Only seed, population count and the magnitude range are written; the faint stars themselves
    /// are not part of the bytes.
    /// </summary>
    private static void WriteFaint(CanonicalWriter writer, FaintStarField field)
    {
        writer.ULong(field.Seed); writer.Int(field.PopulationCount);
        writer.Double(field.MinimumMagnitude); writer.Double(field.MaximumMagnitude);
    }

    /// <summary>
    /// Stars are sorted with StarIdComparer. Each edge is first normalized so its smaller id comes
    /// first, then edges are sorted by both ends. Duplicate edges are all written, matching the
    /// count written before them.
    /// </summary>
    private static void WriteCatalog(CanonicalWriter writer, BrightStarCatalog catalog)
    {
        writer.Int(catalog.SchemaVersion); writer.String(catalog.SourceVersion);
        writer.String(catalog.CatalogRevision); writer.String(catalog.ScopeKey);
        writer.Count(catalog.Stars.Count);
        foreach (var star in catalog.Stars.OrderBy(value => value.Id, StarIdComparer.Instance))
        {
            writer.StarId(star.Id); writer.Direction(star.Direction); writer.Double(star.ApparentMagnitude);
        }
        writer.Count(catalog.Constellations.Edges.Count);
        foreach (var edge in catalog.Constellations.Edges.Select(Normalize)
            .OrderBy(value => value.First, StarIdComparer.Instance)
            .ThenBy(value => value.Second, StarIdComparer.Instance))
        {
            writer.StarId(edge.First); writer.StarId(edge.Second);
        }
    }

    /// <summary>
    /// With A ordering before B, the edges (B, A) and (A, B) both become (A, B), so direction does
    /// not affect the bytes. Equal ends are returned unchanged.
    /// </summary>
    private static ConstellationEdge Normalize(ConstellationEdge edge) =>
        StarIdComparer.Instance.Compare(edge.First, edge.Second) <= 0
            ? edge
            : new ConstellationEdge(edge.Second, edge.First);

    /// <summary>
    /// Objects are sorted by Id alone, so duplicates keep input order. Rings are sorted by material
    /// profile and then every numeric field. Planet and moon data each sit behind a presence flag.
    /// </summary>
    private static void WriteCelestials(CanonicalWriter writer, IReadOnlyList<CelestialObject> values)
    {
        writer.Count(values.Count);
        foreach (var value in values.OrderBy(value => value.Id, StringComparer.Ordinal))
        {
            writer.String(value.Id); writer.Byte((byte)value.Archetype); writer.Direction(value.Direction);
            writer.Double(value.AngularRadius); writer.Int(value.CompositionPriority);
            writer.String(value.Emission.RadianceVersion); writer.Double(value.Emission.TemperatureKelvin);
            writer.Color(value.Emission.LinearColor); writer.Double(value.Emission.RelativeLuminosity);
            writer.String(value.Animation.Version); writer.Double(value.Animation.PhaseOffset01);
            writer.Double(value.Animation.PeriodSeconds); writer.Bool(value.Planet is not null);
            if (value.Planet is not null)
            {
                writer.String(value.Planet.SurfaceProfile); writer.ULong(value.Planet.SurfaceSeed);
                writer.Double(value.Planet.AtmosphereDepth); writer.Count(value.Planet.Rings.Count);
                foreach (var ring in value.Planet.Rings.OrderBy(ring => ring.MaterialProfile, StringComparer.Ordinal)
                    .ThenBy(ring => ring.InnerRadius).ThenBy(ring => ring.OuterRadius)
                    .ThenBy(ring => ring.Normal.X).ThenBy(ring => ring.Normal.Y)
                    .ThenBy(ring => ring.Normal.Z).ThenBy(ring => ring.Opacity))
                {
                    writer.String(ring.MaterialProfile); writer.Double(ring.InnerRadius);
                    writer.Double(ring.OuterRadius); writer.Direction(ring.Normal);
                    writer.Double(ring.Opacity);
                }
            }
            writer.Bool(value.Moon is not null);
            if (value.Moon is not null)
            { writer.String(value.Moon.ParentCelestialObjectId); writer.String(value.Moon.SurfaceProfile); }
        }
    }

    /// <summary>
    /// Sorting covers every written field, so the bytes do not depend on input order even for
    /// duplicate ids.
    /// </summary>
    private static void WriteLandmarks(CanonicalWriter writer, IReadOnlyList<BackgroundLandmark> values)
    {
        writer.Count(values.Count);
        foreach (var value in values.OrderBy(value => value.Id, StringComparer.Ordinal)
            .ThenBy(value => value.Kind).ThenBy(value => value.Direction.X).ThenBy(value => value.Direction.Y)
            .ThenBy(value => value.Direction.Z).ThenBy(value => value.CompositionPriority)
            .ThenBy(value => value.ProvenanceSourceId, StringComparer.Ordinal))
        { writer.String(value.Id); writer.Byte((byte)value.Kind); writer.Direction(value.Direction); writer.Int(value.CompositionPriority); writer.String(value.ProvenanceSourceId); }
    }

    /// <summary>
    /// Like landmarks, the sort keys cover every field that is written.
    /// </summary>
    private static void WriteModifiers(CanonicalWriter writer, IReadOnlyList<BackgroundModifier> values)
    {
        writer.Count(values.Count);
        foreach (var value in values.OrderBy(value => value.Id, StringComparer.Ordinal)
            .ThenBy(value => value.Kind).ThenBy(value => value.Direction.X).ThenBy(value => value.Direction.Y)
            .ThenBy(value => value.Direction.Z).ThenBy(value => value.AngularRadius).ThenBy(value => value.Strength))
        { writer.String(value.Id); writer.Byte((byte)value.Kind); writer.Direction(value.Direction); writer.Double(value.AngularRadius); writer.Double(value.Strength); }
    }

    /// <summary>
    /// Only these four lighting fields are written here. Trilight and colour grading go through
    /// WritePresentation, and the shadow fill has its own section.
    /// </summary>
    private static void WriteLighting(CanonicalWriter writer, SceneLightingMetadata value)
    {
        writer.String(value.PrimaryCelestialObjectId); writer.Double(value.PrimaryIntensity);
        writer.Color(value.AmbientColor); writer.Double(value.ShadowStrength);
    }

    private static void WriteComposition(CanonicalWriter writer, SkyCompositionMetadata value)
    {
        writer.String(value.Version); writer.Double(value.Exposure);
        writer.Double(value.BackgroundWeight); writer.Double(value.AccentLimit);
    }

    /// <summary>
    /// Sources are ordered by all five of their strings and licenses by all three, ordinal
    /// throughout, so only exact duplicates can tie.
    /// </summary>
    private static void WriteProvenance(CanonicalWriter writer, SkyProvenance value)
    {
        writer.Count(value.Sources.Count);
        foreach (var source in value.Sources.OrderBy(source => source.SourceId, StringComparer.Ordinal)
            .ThenBy(source => source.SourceVersion, StringComparer.Ordinal)
            .ThenBy(source => source.ContentIdentity, StringComparer.Ordinal)
            .ThenBy(source => source.OriginLocator, StringComparer.Ordinal)
            .ThenBy(source => source.LicenseId, StringComparer.Ordinal))
        { writer.String(source.SourceId); writer.String(source.SourceVersion); writer.String(source.ContentIdentity); writer.String(source.OriginLocator); writer.String(source.LicenseId); }
        writer.Count(value.Licenses.Count);
        foreach (var license in value.Licenses.OrderBy(license => license.LicenseId, StringComparer.Ordinal)
            .ThenBy(license => license.NoticePath, StringComparer.Ordinal)
            .ThenBy(license => license.Usage, StringComparer.Ordinal))
        { writer.String(license.LicenseId); writer.String(license.NoticePath); writer.String(license.Usage); }
    }

    /// <summary>
    /// Wraps BinaryWriter, which writes bool and byte as one byte, int as 4 bytes, and ulong and
    /// double as 8 bytes, all little-endian, with no padding or type tags between values.
    /// </summary>
    internal sealed class CanonicalWriter : IDisposable
    {
        /// <summary>
        /// No byte-order mark is emitted, and encoding an unpaired surrogate throws
        /// EncoderFallbackException instead of substituting a replacement character.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        private readonly BinaryWriter _writer;
        /// <summary>
        /// leaveOpen lets Write dispose the writer and still read the MemoryStream afterwards.
        /// </summary>
        internal CanonicalWriter(Stream stream) { _writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true); }
        internal void Byte(byte value) => _writer.Write(value);
        internal void Bool(bool value) => _writer.Write(value);
        internal void Int(int value) => _writer.Write(value);
        internal void Count(int value) { SkyCanonicalBounds.EnsureCollectionCount(value); _writer.Write(value); }
        internal void ULong(ulong value) => _writer.Write(value);
        /// <summary>
        /// -0.0 == 0 is true, so negative zero is written as positive zero and both give the same
        /// eight bytes. NaN compares unequal and passes through unchanged.
        /// </summary>
        internal void Double(double value) => _writer.Write(value == 0 ? 0 : value);
        /// <summary>
        /// Null becomes empty. The length is a plain 4-byte int rather than BinaryWriter's
        /// variable-length prefix; for example "é" is written as 02 00 00 00 C3 A9.
        /// </summary>
        internal void String(string? value)
        {
            var text = value ?? string.Empty;
            try
            {
                // GetByteCount also throws on an unpaired surrogate, so the catch below covers
                // both the size check and the encoding step.
                SkyCanonicalBounds.EnsureStringByteCount(StrictUtf8.GetByteCount(text));
                var bytes = StrictUtf8.GetBytes(text);
                _writer.Write(bytes.Length);
                _writer.Write(bytes);
            }
            catch (EncoderFallbackException exception)
            {
                throw new SkySerializationException("INVALID_SKY_BINARY", "Canonical UTF-8 strings cannot contain unpaired surrogate code units.", exception);
            }
        }
        /// <summary>
        /// Both helpers go through Double, so each component gets zero normalization and each value
        /// takes 24 bytes.
        /// </summary>
        internal void Direction(SkyDirection value) { Double(value.X); Double(value.Y); Double(value.Z); }
        internal void Color(SkyColor value) { Double(value.R); Double(value.G); Double(value.B); }
        /// <summary>
        /// The write order puts schema version first, while StarIdComparer compares it last.
        /// </summary>
        internal void StarId(StarId value)
        { Int(value.SchemaVersion); Byte((byte)value.Namespace); String(value.SourceVersion); String(value.CatalogRevision); String(value.ScopeKey); String(value.ObjectKey); }
        internal void Flush() => _writer.Flush();
        public void Dispose() => _writer.Dispose();
    }

    /// <summary>
    /// Compares namespace, then source version, catalog revision, scope key and object key by
    /// ordinal string comparison, with schema version only as the final tie-breaker. Ids equal in
    /// all six compare as 0 and keep their input order under OrderBy.
    /// </summary>
    private sealed class StarIdComparer : IComparer<StarId>
    {
        internal static readonly StarIdComparer Instance = new();

        public int Compare(StarId left, StarId right)
        {
            var comparison = left.Namespace.CompareTo(right.Namespace);
            if (comparison != 0) return comparison;
            comparison = string.CompareOrdinal(left.SourceVersion, right.SourceVersion);
            if (comparison != 0) return comparison;
            comparison = string.CompareOrdinal(left.CatalogRevision, right.CatalogRevision);
            if (comparison != 0) return comparison;
            comparison = string.CompareOrdinal(left.ScopeKey, right.ScopeKey);
            if (comparison != 0) return comparison;
            comparison = string.CompareOrdinal(left.ObjectKey, right.ObjectKey);
            return comparison == 0 ? left.SchemaVersion.CompareTo(right.SchemaVersion) : comparison;
        }
    }
}
