/*
 * Converts a SkyV7Input to and from one length-prefixed byte record and rejects any byte array
 * that is not the exact canonical encoding of a valid input. Serialize validates, writes fields in
 * a fixed order and enforces the size limit. Deserialize checks the size, reads the fields back in
 * that same order through ReadInput and ReadCelestial, maps reader exceptions to SKY_V7_ codes,
 * validates, then re-serializes and compares bytes. Because of that final comparison, any field
 * the writer adds, drops or reorders must be changed in the reader in step, or every record will
 * fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Serialization;
using ALRALOR.Shared.Sky.V7.Contracts;
using static ALRALOR.Shared.Sky.V5.Serialization.SectorVisualRecipeBinaryCodec;
using static ALRALOR.Shared.Sky.V5.Serialization.SkyCanonicalBinary;

namespace ALRALOR.Shared.Sky.V7.Serialization;

/// <summary>
/// The whole domain input as one bounded, canonical, length-prefixed byte
/// record - the form that anchors golden vectors and the fuzz corpus.
///
/// Strictness lives where the format is known: unknown versions and trailing
/// bytes are errors; optional fields are presence-flagged and round-trip
/// byte-identically.
/// </summary>
public static class SkyV7InputCodec
{
	/// <summary>Schema identity recorded in goldens and the fuzz corpus.</summary>
	public const string SchemaId = "u2.sky.v7.input.binary.v1";

	/// <summary>A sky model input is a few kilobytes; this bounds hostile input.</summary>
	public const int MaxRecordBytes = 65_536;

	public static byte[] Serialize(SkyV7Input input)
	{
		if (input is null) throw new ArgumentNullException(nameof(input));
		// Validation runs before writing, so only valid inputs are encoded, and the first error's
		// code becomes the thrown code.
		var check = SkyV7InputValidator.Validate(input);
		if (!check.IsValid) throw Fail(check.Errors[0].Code, check.Errors[0].ToString());
		var bytes = Write(w => WriteInput(w, input));
		// The size is known only after writing, so an oversized input is fully encoded and then
		// refused.
		if (bytes.Length > MaxRecordBytes)
			throw Fail("SKY_V7_RECORD_TOO_LARGE",
				$"Sky v7 input record is {bytes.Length} bytes, the limit is {MaxRecordBytes}.");
		return bytes;
	}

	public static SkyV7Input Deserialize(byte[] bytes)
	{
		if (bytes is null) throw new ArgumentNullException(nameof(bytes));
		// Checked before any parsing, so no reader work or list allocation happens for oversized
		// arrays.
		if (bytes.Length > MaxRecordBytes)
			throw Fail("SKY_V7_RECORD_TOO_LARGE",
				$"Sky v7 input record is {bytes.Length} bytes, the limit is {MaxRecordBytes}.");

		SkyV7Input input;
		try
		{
			using var stream = new MemoryStream(bytes, writable: false);
			using var reader = new RecipeReader(stream);
			input = ReadInput(reader);
			// A record that decodes cleanly but has extra bytes fails here, for example a valid
			// record followed by one zero byte.
			if (!reader.AtEnd)
				throw Fail("SKY_V7_TRAILING_BYTES", "Sky v7 input record has bytes after its end.");
		}
		catch (EndOfStreamException e)
		{
			throw Fail("SKY_V7_TRUNCATED_RECORD", "Sky v7 input record ends before its last field.", e);
		}
		catch (System.Text.DecoderFallbackException e)
		{
			throw Fail("SKY_V7_INVALID_TEXT", "Sky v7 input record has a string that is not UTF-8.", e);
		}
		catch (SkySerializationException e) when (e.Code == "INVALID_SKY_BINARY")
		{
			// The filter maps only this reader code, reported as a string length outside the
			// limit; any other SkySerializationException, including the SKY_V7_ codes thrown while
			// reading, passes through unchanged.
			throw Fail("SKY_V7_INVALID_COUNT", "Sky v7 input record has a string length outside the schema limit.", e);
		}

		var check = SkyV7InputValidator.Validate(input);
		if (!check.IsValid) throw Fail(check.Errors[0].Code, check.Errors[0].ToString());
		// The round trip catches encodings the reader accepts but the writer never produces, such
		// as celestial objects or rings in unsorted order; decoding them would otherwise give two
		// byte forms for one input.
		if (!Serialize(input).AsSpan().SequenceEqual(bytes))
			throw Fail("SKY_V7_NON_CANONICAL_RECORD", "Sky v7 input record is not in canonical form.");
		return input;
	}

	private static void WriteInput(CanonicalWriter w, SkyV7Input input)
	{
		w.Int(input.SchemaVersion);
		w.Int(input.GeneratorVersion);
		w.Int(input.SpeedSetVersion);
		w.Int(input.StarAlgorithmVersion);
		w.Byte((byte)input.Dna);
		w.Byte((byte)input.Look);
		// Optional values are written as a presence byte (0 or 1) followed by the value only when
		// it is 1; Flag enforces the same rule on read.
		w.Bool(input.Wings is not null);
		if (input.Wings is { } wings)
		{
			w.Double(wings.LobeSeparation);
			w.Double(wings.Gain);
			w.Double(wings.FormScale);
			w.Double(wings.TiltDegrees);
		}
		// Palette catalog version is part of the input identity, so it
		// fingerprints here.
		w.Int(input.PaletteCatalogVersion);
		w.String(input.FamilyId);
		w.ULong(input.RegionSeed);
		w.Bool(input.ShapeSeed is not null);
		if (input.ShapeSeed is { } shapeSeed) w.ULong(shapeSeed);
		w.ULong(input.SectorSeed);
		w.Bool(input.Shape is not null);
		if (input.Shape is { } shape)
			foreach (var value in ShapeValues(shape)) { w.Bool(value is not null); if (value is { } v) w.Double(v); }
		w.Bool(input.Illuminator is not null);
		if (input.Illuminator is { } ill) { w.Direction(ill.Direction); w.Double(ill.TemperatureKelvin); }
		w.Count(input.Galaxies.Count);
		foreach (var g in input.Galaxies)
		{
			w.Byte((byte)g.Kind); w.Direction(g.Direction); w.Double(g.AngularSizeDegrees);
			w.Double(g.InclinationDegrees); w.Double(g.PositionAngleDegrees); w.Double(g.Brightness); w.ULong(g.Seed);
		}
		w.ULong(input.Stars.Seed); w.Double(input.Stars.Density); w.Double(input.Stars.HotFraction);
		w.Count(input.CelestialObjects.Count);
		// Objects are written in ordinal Id order, so the bytes do not depend on list order; the
		// count written above is the unsorted count, which equals the sorted one.
		foreach (var o in input.CelestialObjects.OrderBy(o => o.Id, StringComparer.Ordinal)) WriteCelestial(w, o);
		w.String(input.PrimaryCelestialObjectId);
		w.String(input.SpeedSetId);
		// No presence flag is written here; the reader reads Doppler only when SpeedSetId is
		// "recipe", so the id alone decides whether these bytes follow.
		if (input.Doppler is not null) WriteDoppler(w, input.Doppler);
	}

	/// <summary>
	/// The array order is the wire order, and it must match the six Opt() calls in ReadInput.
	/// </summary>
	private static double?[] ShapeValues(NebulaShape s) => new[]
		{ s.AzimuthDegrees, s.ElevationDegrees, s.Distance, s.EdgeAngleDegrees, s.BendAmplitude, s.BendHalfWaves };

	private static void WriteCelestial(CanonicalWriter w, CelestialObject o)
	{
		w.String(o.Id); w.Byte((byte)o.Archetype); w.Direction(o.Direction); w.Double(o.AngularRadius);
		w.Int(o.CompositionPriority); w.String(o.Emission.RadianceVersion);
		w.Double(o.Emission.TemperatureKelvin); w.Color(o.Emission.LinearColor); w.Double(o.Emission.RelativeLuminosity);
		w.String(o.Animation.Version); w.Double(o.Animation.PhaseOffset01); w.Double(o.Animation.PeriodSeconds);
		w.Bool(o.Planet is not null);
		if (o.Planet is { } planet)
		{
			w.String(planet.SurfaceProfile); w.ULong(planet.SurfaceSeed); w.Double(planet.AtmosphereDepth);
			// Rings are sorted so that the same set of rings gives the same bytes whatever their
			// list order.
			var rings = SortedRings(planet.Rings);
			w.Count(rings.Length);
			foreach (var r in rings) { w.String(r.MaterialProfile); w.Double(r.InnerRadius); w.Double(r.OuterRadius); w.Direction(r.Normal); w.Double(r.Opacity); }
		}
		w.Bool(o.Moon is not null);
		if (o.Moon is { } moon) { w.String(moon.ParentCelestialObjectId); w.String(moon.SurfaceProfile); }
		w.Bool(o.Appearance is not null);
		if (o.Appearance is { } appearance)
		{
			foreach (var value in appearance.Values()) w.Double(value);
			w.Bool(appearance.AuthoredColor is not null);
			if (appearance.AuthoredColor is { } color) w.Color(color);
		}
	}

	/// <summary>
	/// The order compares every ring field, so only rings identical in all fields can tie; two
	/// rings with the same material and inner radius are ordered by outer radius, then normal X, Y,
	/// Z, then opacity.
	/// </summary>
	private static OrientedRingData[] SortedRings(IReadOnlyList<OrientedRingData> rings) =>
		rings.OrderBy(r => r.MaterialProfile, StringComparer.Ordinal)
			.ThenBy(r => r.InnerRadius).ThenBy(r => r.OuterRadius)
			.ThenBy(r => r.Normal.X).ThenBy(r => r.Normal.Y).ThenBy(r => r.Normal.Z)
			.ThenBy(r => r.Opacity).ToArray();

	private static SkyV7Input ReadInput(RecipeReader r)
	{
		// A local helper that reads one flagged optional double, as the writer emits it for shape
		// values.
		double? Opt() => Flag(r) ? r.Double() : (double?)null;
		var schema = r.Int();
		var generator = r.Int();
		var speedSet = r.Int();
		var starAlg = r.Int();
		// The four versions are checked before any later field is read, so an unknown version
		// fails with its own code instead of misreading the fields that follow.
		var versions = SkyV7InputValidator.ValidateVersions(schema, generator, speedSet, starAlg);
		if (!versions.IsValid) throw Fail(versions.Errors[0].Code, versions.Errors[0].ToString());
		var dna = (NebulaDna)r.Byte();
		var look = (SkyV7Look)r.Byte();
		var wings = Flag(r) ? new SkyV7Wings(r.Double(), r.Double(), r.Double(), r.Double()) : null;
		var paletteCatalog = r.Int();
		var family = r.String();
		var region = r.ULong();
		var shapeSeed = Flag(r) ? r.ULong() : (ulong?)null;
		var sector = r.ULong();
		NebulaShape? shape = null;
		if (Flag(r))
			shape = new NebulaShape
			{
				AzimuthDegrees = Opt(), ElevationDegrees = Opt(), Distance = Opt(),
				EdgeAngleDegrees = Opt(), BendAmplitude = Opt(), BendHalfWaves = Opt(),
			};
		var illuminator = Flag(r) ? new NebulaIlluminatorSource(r.Direction(), r.Double()) : null;
		// The limits here are 2 galaxies, 32 celestial objects and 8 rings per planet; the count
		// is checked before it is used as a list capacity.
		var galaxyCount = Count(r, 2);
		var galaxies = new List<GalaxyComponent>(galaxyCount);
		for (var i = 0; i < galaxyCount; i++)
			galaxies.Add(new GalaxyComponent((GalaxyKind)r.Byte(), r.Direction(), r.Double(), r.Double(), r.Double(), r.Double(), r.ULong()));
		var stars = new SkyV7StarField(r.ULong(), r.Double(), r.Double());
		var objectCount = Count(r, 32);
		var objects = new List<CelestialObject>(objectCount);
		for (var i = 0; i < objectCount; i++) objects.Add(ReadCelestial(r));
		var primary = r.String();
		var speedSetId = r.String();
		// This mirrors the writer: Doppler bytes exist only for the "recipe" speed set.
		var doppler = speedSetId == "recipe" ? ReadDoppler(r) : null;
		return new SkyV7Input
		{
			SchemaVersion = schema, GeneratorVersion = generator, SpeedSetVersion = speedSet, StarAlgorithmVersion = starAlg,
			Dna = dna, Look = look, Wings = wings, PaletteCatalogVersion = paletteCatalog, FamilyId = family, RegionSeed = region, ShapeSeed = shapeSeed,
			SectorSeed = sector, Shape = shape, Illuminator = illuminator, Galaxies = galaxies, Stars = stars,
			CelestialObjects = objects, PrimaryCelestialObjectId = primary, SpeedSetId = speedSetId, Doppler = doppler,
		};
	}

	private static CelestialObject ReadCelestial(RecipeReader r)
	{
		var id = r.String();
		var archetype = (CelestialArchetype)r.Byte();
		var direction = r.Direction();
		var radius = r.Double();
		var priority = r.Int();
		var emission = new CelestialEmissionProfile(r.String(), r.Double(), r.Color(), r.Double());
		var animation = new CelestialAnimation(r.String(), r.Double(), r.Double());
		PlanetData? planet = null;
		if (Flag(r))
		{
			var surfaceProfile = r.String();
			var surfaceSeed = r.ULong();
			var atmosphereDepth = r.Double();
			var ringCount = Count(r, 8);
			var rings = new List<OrientedRingData>(ringCount);
			for (var i = 0; i < ringCount; i++) rings.Add(new OrientedRingData(r.String(), r.Double(), r.Double(), r.Direction(), r.Double()));
			planet = new PlanetData(surfaceProfile, surfaceSeed, atmosphereDepth, rings);
		}
		var moon = Flag(r) ? new MoonData(r.String(), r.String()) : null;
		StarAppearance? appearance = null;
		if (Flag(r))
		{
			// Appearance is read as exactly 20 doubles and then an optional colour; the writer's
			// Values() sequence must have the same length and order for a record to survive the
			// round trip.
			var values = new double[20];
			for (var i = 0; i < values.Length; i++) values[i] = r.Double();
			appearance = StarAppearance.FromValues(values, Flag(r) ? r.Color() : null);
		}
		// Appearance is set after construction because the constructor takes no appearance
		// argument.
		return new CelestialObject(id, archetype, direction, radius, priority, emission, animation, planet, moon)
			{ Appearance = appearance };
	}

	private static bool Flag(RecipeReader r)
	{
		var value = r.Byte();
		// Any byte other than 0 or 1 is rejected, so two different bytes never mean the same
		// presence state; a byte of 2 throws.
		if (value > 1) throw Fail("SKY_V7_NON_CANONICAL_RECORD", $"Presence flag {value} is neither 0 nor 1.");
		return value == 1;
	}

	private static int Count(RecipeReader r, int max)
	{
		var value = r.Int();
		// Both bounds are inclusive: with max 8, counts 0 through 8 pass, while -1 and 9 throw
		// SKY_V7_INVALID_COUNT.
		if (value < 0 || value > max) throw Fail("SKY_V7_INVALID_COUNT", $"Count {value} is outside 0…{max}.");
		return value;
	}

	/// <summary>
	/// Every rejection uses SkySerializationException with a code, so callers can branch on Code
	/// instead of on the message text.
	/// </summary>
	private static SkySerializationException Fail(string code, string message, Exception? inner = null) =>
		new(code, message, inner);
}
