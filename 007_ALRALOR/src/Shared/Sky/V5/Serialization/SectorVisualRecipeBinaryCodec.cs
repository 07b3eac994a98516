/*
 * Turns a sector visual recipe into a versioned binary form and back. Serialize validates the
 * recipe and hands the writing to SkyCanonicalBinary.FullRecipe. Deserialize reads fields in a
 * fixed order through RecipeReader, a little-endian BinaryReader wrapper that checks counts and
 * string lengths against SkyCanonicalBounds, then validates the rebuilt recipe. The layout is a
 * fixed head, then nebula, constellation, speed and galaxy blocks gated by version, then tagged
 * trailing sections that must appear in rising tag order. Decode failures surface as
 * SkySerializationException carrying a code string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Serialization;

/// <summary>
/// Raised for encode and decode failures. Code holds either the first validator error code or
/// INVALID_SKY_BINARY for malformed bytes, and the message is free text.
/// </summary>
public sealed class SkySerializationException : Exception
{
    public SkySerializationException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// Upper limits for counts and string lengths read from the wire, so a negative or oversized length
/// prefix is rejected before any element is read.
/// </summary>
internal static class SkyCanonicalBounds
{
    /// <summary>
    /// The bound is inclusive: a count of exactly 1,000,000 passes and 1,000,001 throws.
    /// </summary>
    internal const int MaximumCollectionCount = 1_000_000;
    /// <summary>
    /// Measured in encoded UTF-8 bytes, not characters: 1,048,576 bytes passes, so a string of
    /// multi-byte characters is limited by its byte length.
    /// </summary>
    internal const int MaximumStringBytes = 1024 * 1024;

    internal static void EnsureCollectionCount(int value)
    {
        // A negative value comes from an Int32 prefix with the high bit set; for example, the
        // bytes FF FF FF FF read as -1 and are rejected here.
        if (value < 0 || value > MaximumCollectionCount)
        {
            throw new SkySerializationException(
                "INVALID_SKY_BINARY", "Collection count is outside the canonical schema limit.");
        }
    }

    internal static void EnsureStringByteCount(int value)
    {
        if (value < 0 || value > MaximumStringBytes)
        {
            throw new SkySerializationException(
                "INVALID_SKY_BINARY", "UTF-8 string length is outside the canonical schema limit.");
        }
    }
}

/// Versioned little-endian binary codec for exchanged visual-recipe wire types.
public static class SectorVisualRecipeBinaryCodec
{
    public const string SchemaId = "u2.sky.v5.sector-visual-recipe.binary.v1";

    /// <summary>
    /// Rejects an invalid recipe before writing anything and reports only the first validator
    /// error, so the writer receives only recipes that pass SectorVisualRecipeValidator.
    /// </summary>
    public static byte[] Serialize(SectorVisualRecipe recipe)
    {
        var validation = SectorVisualRecipeValidator.Validate(recipe);
        if (!validation.IsValid)
        {
            throw new SkySerializationException(
                validation.Errors[0].Code, validation.Errors[0].Message);
        }
        // The byte layout written here must match ReadRecipe field for field, so a change on one
        // side needs the same change on the other.
        return SkyCanonicalBinary.FullRecipe(recipe);
    }

    /// <summary>
    /// Decodes and then validates again, so bytes that parse but describe an invalid recipe are
    /// rejected with the validator's first error code instead of being returned.
    /// </summary>
    public static SectorVisualRecipe Deserialize(byte[] bytes)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        try
        {
            // A read-only stream over the caller's array. The reader is created with leaveOpen, so
            // this using statement owns the stream's lifetime.
            using var stream = new MemoryStream(bytes, writable: false);
            using var reader = new RecipeReader(stream);
            var recipe = ReadRecipe(reader);
            if (stream.Position != stream.Length)
            {
                throw new SkySerializationException(
                    "INVALID_SKY_BINARY", "Canonical recipe binary contains trailing bytes.");
            }
            var validation = SectorVisualRecipeValidator.Validate(recipe);
            if (!validation.IsValid)
            {
                throw new SkySerializationException(
                    validation.Errors[0].Code, validation.Errors[0].Message);
            }
            return recipe;
        }
        catch (SkySerializationException)
        {
            // Exceptions that already carry a code, including validator codes, pass through
            // unchanged instead of being rewrapped as INVALID_SKY_BINARY.
            throw;
        }
        catch (Exception error) when (
            error is EndOfStreamException or IOException or ArgumentException or OverflowException)
        {
            // Short reads raise EndOfStreamException, and strict UTF-8 decoding raises
            // DecoderFallbackException, which is an ArgumentException. Both land here as a
            // malformed-binary error with the original kept as the inner exception. Other
            // exception types escape unwrapped.
            throw new SkySerializationException(
                "INVALID_SKY_BINARY", "Canonical recipe binary is malformed or truncated.", error);
        }
    }

    /// <summary>
    /// Reads fields strictly in wire order. C# evaluates constructor arguments left to right, so
    /// the argument order in each new expression is also the byte order, and reordering arguments
    /// changes the format.
    /// </summary>
    private static SectorVisualRecipe ReadRecipe(RecipeReader reader)
    {
        var schemaVersion = reader.Int();
        var visualRecipeVersion = reader.Int();
        var seedMixingVersion = reader.Int();
        var generatorVersion = reader.Int();
        var cosmologyVersion = reader.String();
        var astronomyBackend = reader.String();
        var regionSeed = reader.ULong();
        var sectorSeed = reader.ULong();
        var catalogVersion = reader.String();
        var paletteSeed = reader.String();
        var background = ReadBackground(reader);
        // Four values on the wire, consumed in this order: a ulong, an int, then two doubles.
        var fainter = new FaintStarField(reader.ULong(), reader.Int(), reader.Double(), reader.Double());
        var catalog = ReadCatalog(reader);
        var celestials = ReadCelestials(reader);
        var landmarks = ReadLandmarks(reader);
        var modifiers = ReadModifiers(reader);
        var lighting = new SceneLightingMetadata(
            reader.String(), reader.Double(), reader.Color(), reader.Double());
        var composition = new SkyCompositionMetadata(
            reader.String(), reader.Double(), reader.Double(), reader.Double());
        var provenance = ReadProvenance(reader);
        NebulaComponent? nebula = null;
        ConstellationLayout? layout = null;
        BraraRoParameters? speed = null;
        var galaxies = new List<GalaxyComponent>();
        // Each optional block is read only when the visual recipe version carries it, and then
        // only if its presence flag is true. For versions without these blocks, reading goes
        // straight to the trailing sections.
        if (SkyCanonicalBinary.HasNebulaSection(visualRecipeVersion) && reader.Bool())
        {
            var dna = (NebulaDna)reader.Byte();
            var paletteVersion = reader.Int();
            var family = reader.String();
            var generator = reader.String();
            // The presence flag comes first: a false flag leaves the seed null and consumes no
            // ulong.
            var nebulaSeed = reader.Bool() ? reader.ULong() : (ulong?)null;
            NebulaShape? shape = null;
            if (reader.Bool())
            {
                shape = new NebulaShape
                {
                    AzimuthDegrees = Optional(reader),
                    ElevationDegrees = Optional(reader),
                    Distance = Optional(reader),
                    EdgeAngleDegrees = Optional(reader)
                };
                // SerpentineVeil shapes carry two more optional fields after the common four, so
                // the shape is rebuilt with BendAmplitude and BendHalfWaves added. Other kinds
                // read exactly four optional values.
                if (dna == NebulaDna.SerpentineVeil)
                {
                    shape = new NebulaShape
                    {
                        AzimuthDegrees = shape.AzimuthDegrees,
                        ElevationDegrees = shape.ElevationDegrees,
                        Distance = shape.Distance,
                        EdgeAngleDegrees = shape.EdgeAngleDegrees,
                        BendAmplitude = Optional(reader),
                        BendHalfWaves = Optional(reader)
                    };
                }
            }
            nebula = new NebulaComponent(dna, paletteVersion, family, generator, nebulaSeed)
            {
                Shape = shape
            };
        }
        if (SkyCanonicalBinary.HasNebulaSection(visualRecipeVersion) && reader.Bool())
        {
            layout = new ConstellationLayout(
                reader.Int(), reader.Int(), reader.Int(),
                reader.Double(), reader.Double(), reader.Double(), reader.Double(),
                (ConstellationFigures)reader.Byte());
        }
        if (SkyCanonicalBinary.HasNebulaSection(visualRecipeVersion) && reader.Bool())
        {
            speed = new BraraRoParameters(
                reader.Double(), reader.Double(), reader.Double(),
                reader.Double(), reader.Double(), reader.Bool(), reader.Int());
        }
        // The galaxy list has no presence flag: a version with this block always has a count,
        // which may be zero, while older versions leave the list empty.
        if (SkyCanonicalBinary.HasNebulaSection(visualRecipeVersion))
        {
            var count = reader.Count();
            for (var i = 0; i < count; i++)
            {
                galaxies.Add(new GalaxyComponent(
                    (GalaxyKind)reader.Byte(), reader.Direction(),
                    reader.Double(), reader.Double(), reader.Double(),
                    reader.Double(), reader.ULong()));
            }
        }
        DopplerRecipe? doppler = null;
        // Tracks the last tag so that trailing sections must strictly rise: 2 then 4 is accepted,
        // while 4 then 2, or 2 then 2, throws. Each section therefore appears at most once.
        byte lastSection = 0;
        // Consumes tagged sections until the stream ends, so bytes after the fixed part are
        // accepted only when they form valid sections.
        while (!reader.AtEnd)
        {
            var section = reader.Byte();
            if (section <= lastSection)
            {
                throw new SkySerializationException(
                    "INVALID_SKY_BINARY", "Trailing recipe sections are out of order.");
            }
            lastSection = section;
            // Section 1 adds an illuminator to a nebula that was already read. If no nebula was
            // read, the tag falls through to the unknown-section error.
            if (section == 1 && nebula is not null)
            {
                var illuminator = new NebulaIlluminatorSource(reader.Direction(), reader.Double());
                nebula = new NebulaComponent(
                    nebula.Dna, nebula.PaletteCatalogVersion, nebula.FamilyId,
                    nebula.GeneratorVersion, nebula.ShapeSeed)
                {
                    Shape = nebula.Shape,
                    Illuminator = illuminator
                };
            }
            else if (section == 2)
            {
                (celestials, lighting) = ReadPresentation(reader, celestials, lighting);
            }
            else if (section == 3)
            {
                // Section 3 sets only ShadowFill. The trilight and grading copied here come from
                // section 2, which the ordering rule guarantees was read first if it is present.
                lighting = new SceneLightingMetadata(
                    lighting.PrimaryCelestialObjectId,
                    lighting.PrimaryIntensity,
                    lighting.AmbientColor,
                    lighting.ShadowStrength)
                {
                    AmbientTrilight = lighting.AmbientTrilight,
                    ColorGrading = lighting.ColorGrading,
                    ShadowFill = reader.Color()
                };
            }
            else if (section == 4)
            {
                // Section 4 gives the recipe its Doppler data; without it, Doppler stays null.
                doppler = ReadDoppler(reader);
            }
            else
            {
                throw new SkySerializationException(
                    "INVALID_SKY_BINARY", "Unknown trailing recipe section.");
            }
        }
        return new SectorVisualRecipe(
            schemaVersion, visualRecipeVersion, seedMixingVersion, generatorVersion,
            cosmologyVersion, astronomyBackend, regionSeed, sectorSeed,
            catalogVersion, paletteSeed, background, fainter, catalog, celestials,
            landmarks, modifiers, lighting, composition, provenance,
            nebula, layout, speed, galaxies, doppler);
    }

    /// <summary>
    /// Reads the version, seed, rotation flag and up to 32 knots of five doubles each. A count of
    /// 33 or more throws before any knot is read.
    /// </summary>
    internal static DopplerRecipe ReadDoppler(RecipeReader r)
    {
        var version = r.String();
        var seed = r.Int();
        var rotates = r.Bool();
        var count = r.Count();
        if (count > 32) throw new SkySerializationException(
            "INVALID_SKY_BINARY", "Too many Doppler profile knots.");
        var knots = new DopplerKnot[count];
        for (var i = 0; i < count; i++)
        {
            knots[i] = new DopplerKnot(r.Double(), r.Double(), r.Double(), r.Double(), r.Double());
        }
        return new DopplerRecipe(version, seed, rotates, knots);
    }

    /// <summary>
    /// Reads per-object star appearances and lighting extras, then attaches each appearance to the
    /// celestial with the same Id. Returns a new lighting record carrying the trilight and grading.
    /// </summary>
    private static (
        IReadOnlyList<CelestialObject>,
        SceneLightingMetadata) ReadPresentation(
            RecipeReader reader,
            IReadOnlyList<CelestialObject> celestials,
            SceneLightingMetadata lighting)
    {
        var count = reader.Count();
        var appearances = new Dictionary<string, StarAppearance>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            var identity = reader.String();
            // Each appearance is a fixed 20 doubles followed by an optional color;
            // StarAppearance.FromValues interprets the array.
            var values = new double[20];
            for (var index = 0; index < values.Length; index++) values[index] = reader.Double();
            var name = reader.Bool() ? reader.Color() : (SkyColor?)null;
            // Ordinal keys make identity matching case-sensitive, and a repeated identity throws
            // instead of overwriting the earlier entry.
            if (!appearances.TryAdd(
                identity, StarAppearance.FromValues(values, name)))
            {
                throw new SkySerializationException(
                    "INVALID_SKY_BINARY", "Duplicated star appearance.");
            }
        }
        var ambient = reader.Bool()
            ? new AmbientTrilight(reader.Color(), reader.Color(), reader.Color())
            : null;
        var grading = reader.String();
        var enriched = new List<CelestialObject>(celestials.Count);
        foreach (var celestial in celestials)
        {
            if (!appearances.TryGetValue(celestial.Id, out var appearance))
            {
                enriched.Add(celestial);
                continue;
            }
            // Removing matched keys leaves only appearances with no owner. Example: celestials A,
            // B and C with appearances for A and X give A enriched, B and C unchanged, and X left
            // over, which throws below. A second celestial sharing A's Id would find no entry and
            // stay unchanged.
            appearances.Remove(celestial.Id);
            enriched.Add(new CelestialObject(
                celestial.Id, celestial.Archetype, celestial.Direction,
                celestial.AngularRadius, celestial.CompositionPriority, celestial.Emission,
                celestial.Animation, celestial.Planet, celestial.Moon)
            {
                Appearance = appearance
            });
        }
        if (appearances.Count > 0)
        {
            throw new SkySerializationException(
                "INVALID_SKY_BINARY", "Star appearance refers to an unknown object.");
        }
        // The new lighting keeps the four base fields and replaces trilight and grading. It does
        // not copy ShadowFill, which section 3 sets afterwards.
        return (enriched, new SceneLightingMetadata(
            lighting.PrimaryCelestialObjectId, lighting.PrimaryIntensity,
            lighting.AmbientColor, lighting.ShadowStrength)
        {
            AmbientTrilight = ambient,
            ColorGrading = grading
        });
    }

    /// <summary>
    /// Wire order is the palette name, the noise seed, then a counted list of layers. Each layer is
    /// a name, a kind byte, a direction, two doubles and a color.
    /// </summary>
    private static SmoothBackground ReadBackground(RecipeReader reader)
    {
        var palette = reader.String();
        var noiseSeed = reader.ULong();
        var count = reader.Count();
        var layers = new List<SmoothBackgroundLayer>(count);
        for (var i = 0; i < count; i++)
        {
            layers.Add(new SmoothBackgroundLayer(
                reader.String(), (SmoothBackgroundLayerKind)reader.Byte(),
                reader.Direction(), reader.Double(), reader.Double(), reader.Color()));
        }
        return new SmoothBackground(palette, noiseSeed, layers);
    }

    /// <summary>
    /// Wire order is the catalog header, counted stars, then counted edges. The constellation graph
    /// reuses the catalog's identity, epoch and frame instead of reading its own.
    /// </summary>
    private static BrightStarCatalog ReadCatalog(RecipeReader reader)
    {
        var catalogVersion = reader.Int();
        var identity = reader.String();
        var epoch = reader.String();
        var frame = reader.String();
        var starCount = reader.Count();
        var stars = new List<BrightStar>(starCount);
        for (var i = 0; i < starCount; i++)
        {
            stars.Add(new BrightStar(reader.StarId(), reader.Direction(), reader.Double()));
        }
        var edgeCount = reader.Count();
        var edges = new List<ConstellationEdge>(edgeCount);
        for (var i = 0; i < edgeCount; i++)
        {
            edges.Add(new ConstellationEdge(reader.StarId(), reader.StarId()));
        }
        return new BrightStarCatalog(
            catalogVersion, identity, epoch, frame, stars,
            new ConstellationGraph(identity, epoch, frame, edges));
    }

    private static IReadOnlyList<CelestialObject> ReadCelestials(RecipeReader reader)
    {
        var count = reader.Count();
        var result = new List<CelestialObject>(count);
        for (var i = 0; i < count; i++)
        {
            var id = reader.String();
            var archetype = (CelestialArchetype)reader.Byte();
            var direction = reader.Direction();
            var radius = reader.Double();
            var priority = reader.Int();
            var emission = new CelestialEmissionProfile(
                reader.String(), reader.Double(), reader.Color(), reader.Double());
            var animation = new CelestialAnimation(reader.String(), reader.Double(), reader.Double());
            PlanetData? planet = null;
            // Presence flag for planet data; the rings follow inside it as a counted list.
            if (reader.Bool())
            {
                var profile = reader.String();
                var seed = reader.ULong();
                var actual = reader.Double();
                var ringCount = reader.Count();
                var rings = new List<OrientedRingData>(ringCount);
                for (var r = 0; r < ringCount; r++)
                {
                    rings.Add(new OrientedRingData(
                        reader.String(), reader.Double(), reader.Double(),
                        reader.Direction(), reader.Double()));
                }
                planet = new PlanetData(profile, seed, actual, rings);
            }
            MoonData? moon = null;
            // Moon data is two strings behind its own presence flag, so an object may carry planet
            // data, moon data, both or neither.
            if (reader.Bool()) moon = new MoonData(reader.String(), reader.String());
            result.Add(new CelestialObject(
                id, archetype, direction, radius, priority, emission, animation, planet, moon));
        }
        return result;
    }

    private static IReadOnlyList<BackgroundLandmark> ReadLandmarks(RecipeReader reader)
    {
        var count = reader.Count();
        var result = new List<BackgroundLandmark>(count);
        for (var i = 0; i < count; i++)
        {
            result.Add(new BackgroundLandmark(
                reader.String(), (BackgroundLandmarkKind)reader.Byte(),
                reader.Direction(), reader.Int(), reader.String()));
        }
        return result;
    }

    private static IReadOnlyList<BackgroundModifier> ReadModifiers(RecipeReader reader)
    {
        var count = reader.Count();
        var result = new List<BackgroundModifier>(count);
        for (var i = 0; i < count; i++)
        {
            result.Add(new BackgroundModifier(
                reader.String(), (BackgroundModifierKind)reader.Byte(),
                reader.Direction(), reader.Double(), reader.Double()));
        }
        return result;
    }

    /// <summary>
    /// Wire order is counted source records of five strings each, then counted license records of
    /// three strings each.
    /// </summary>
    private static SkyProvenance ReadProvenance(RecipeReader reader)
    {
        var sourceCount = reader.Count();
        var sources = new List<SkySourceProvenance>(sourceCount);
        for (var i = 0; i < sourceCount; i++)
        {
            sources.Add(new SkySourceProvenance(
                reader.String(), reader.String(), reader.String(), reader.String(), reader.String()));
        }
        var licenseCount = reader.Count();
        var licenses = new List<SkyLicenseRecord>(licenseCount);
        for (var i = 0; i < licenseCount; i++)
        {
            licenses.Add(new SkyLicenseRecord(reader.String(), reader.String(), reader.String()));
        }
        return new SkyProvenance(sources, licenses);
    }

    /// <summary>
    /// Wraps BinaryReader to fix the format's conventions: little-endian primitives, strict UTF-8,
    /// and length-prefixed strings and counts.
    /// </summary>
    internal sealed class RecipeReader : IDisposable
    {
        private readonly BinaryReader _reader;

        internal RecipeReader(Stream stream)
        {
            // Strict UTF-8 without a byte-order mark, so invalid byte sequences throw instead of
            // becoming replacement characters. leaveOpen keeps the caller's stream alive after
            // this reader is disposed.
            _reader = new BinaryReader(stream, new UTF8Encoding(false, true), leaveOpen: true);
        }

        internal byte Byte() => _reader.ReadByte();
        /// <summary>
        /// True once every byte has been consumed; this relies on a stream with a known length and
        /// position.
        /// </summary>
        internal bool AtEnd => _reader.BaseStream.Position == _reader.BaseStream.Length;
        /// <summary>
        /// Any nonzero byte reads as true, so a flag is not limited to the values 0 or 1.
        /// </summary>
        internal bool Bool() => _reader.ReadBoolean();
        internal int Int() => _reader.ReadInt32();
        internal ulong ULong() => _reader.ReadUInt64();
        internal double Double() => _reader.ReadDouble();

        /// <summary>
        /// A count is an Int32 prefix, checked against the canonical range before callers size
        /// lists from it.
        /// </summary>
        internal int Count()
        {
            var count = Int();
            SkyCanonicalBounds.EnsureCollectionCount(count);
            return count;
        }

        /// <summary>
        /// A string is an Int32 byte length followed by that many UTF-8 bytes. ReadBytes returns
        /// fewer bytes at the end of the stream, so a short array is turned into
        /// EndOfStreamException.
        /// </summary>
        internal string String()
        {
            var length = Int();
            SkyCanonicalBounds.EnsureStringByteCount(length);
            var raw = _reader.ReadBytes(length);
            if (raw.Length != length) throw new EndOfStreamException();
            return new UTF8Encoding(false, true).GetString(raw);
        }

        /// <summary>
        /// Directions and colors are three doubles each, read in component order.
        /// </summary>
        internal SkyDirection Direction() => new(Double(), Double(), Double());
        internal SkyColor Color() => new(Double(), Double(), Double());
        /// <summary>
        /// A star id is an int, a namespace byte, then four strings.
        /// </summary>
        internal StarId StarId() => new(Int(), (StarNamespace)Byte(), String(), String(), String(), String());
        public void Dispose() => _reader.Dispose();
    }

    /// <summary>
    /// An optional double is one flag byte followed by a double only when the flag is set, so an
    /// absent value takes one byte and a present one takes nine.
    /// </summary>
    private static double? Optional(RecipeReader reader) => reader.Bool() ? reader.Double() : null;
}
