/*
 * Tests the sky objects bake. One-time setup bakes the perekrestok recipe twice, into two temp
 * folders that each already hold a synthetic background manifest. Most tests read the first result
 * and compare it with the second one or with a fresh run of CelestialObjectsGenerator on the same
 * recipe. Validation tests copy the baked files into new subfolders, patch the JSON or its line
 * ends, and expect ValidateRecord or Validate to return error strings that name the problem. Tests
 * in the extra category read the committed sector folders under the repository root and pin their
 * hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

/// <summary>
/// All tests share the folders and results built once in WriteTwice. Tests that need to change
/// files work on copies, so the shared folder keeps the baked bytes.
/// </summary>
[TestFixture]
public sealed class SkyObjectsBakeTests
{
	/// <summary>The four committed sectors.</summary>
	private static readonly string[] Sectors = ["perekrestok", "severny", "tianya", "bridgeport"];

	/// <summary>
	/// The recipe JSON files must sit next to the test binaries. "nachalo" is also the first
	/// argument of the GUID checks below.
	/// </summary>
	private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory,
		"configs", "sky", "nachalo");

	/// <summary>
	/// Holds a unique folder per fixture run, built from a GUID. It stays empty until setup runs,
	/// which is why teardown checks that it exists.
	/// </summary>
	private string _root = "";
	/// <summary>
	/// The recipe is loaded once, and every Write and generator call in the fixture uses this same
	/// instance.
	/// </summary>
	private SkySectorRecipeFile _recipe = null!;
	/// <summary>
	/// Results of two independent writes of the same recipe. Tests compare them index by index.
	/// </summary>
	private SkyObjectsResult _a = null!;
	private SkyObjectsResult _b = null!;

	// Bake it twice, into two folders.
	[OneTimeSetUp]
	public void WriteTwice()
	{
		// The "N" format gives 32 hex digits without hyphens, so the folder name is a single
		// token.
		_root = Path.Combine(Path.GetTempPath(), "u2-skyobjects-" + Guid.NewGuid().ToString("N"));
		_recipe = SkyRecipeJson.Load(Path.Combine(RecipeDir, "perekrestok.json"));
		// SectorDir writes the background manifest first, because Write refuses a folder whose
		// record does not match the recipe (see the refusal test).
		_a = SkySectorObjects.Write(_recipe, SectorDir("a", "perekrestok"));
		_b = SkySectorObjects.Write(_recipe, SectorDir("b", "perekrestok"));
	}

	[OneTimeTearDown]
	public void Remove()
	{
		// Setup may have failed before it created the root.
		if (Directory.Exists(_root))
		{
			Directory.Delete(_root, recursive: true);
		}
	}

	/// <summary>
	/// Creates _root/name/key, loads the recipe for key, and writes a background-only manifest.json
	/// derived from it, then returns the folder. The name part keeps each test's folder apart, and
	/// key may differ from _recipe's sector, as in the CLI test.
	/// </summary>
	private string SectorDir(string name, string key)
	{
		var dir = Path.Combine(_root, name, key);
		Directory.CreateDirectory(dir);
		var bg = SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json"));
		File.WriteAllText(Path.Combine(dir, "manifest.json"),
			BackgroundRecord(bg).ToJsonString());
		return dir;
	}

	[Test]
	public void Write_TwiceAndAgainInPlace_GivesTheSameBytes()
	{
		// Only file names are compared, because the full paths differ between folders a and b.
		var names = _a.Files.Select(Path.GetFileName).ToList();

		// Identical bytes from both fresh folders.
		Assert.That(_b.Files.Select(Path.GetFileName), Is.EqualTo(names));
		// Contain checks presence only. The next assertion also fixes the order, which the
		// index-wise byte comparison below depends on.
		Assert.That(names, Does.Contain("manifest.json")
			.And.Contain("sky-perekrestok.objects.json")
			.And.Contain("sky-perekrestok.objects.json.meta"));

		// Exactly those: no planet map is baked into these sectors.
		Assert.That(names, Is.EqualTo(
			new[] { "sky-perekrestok.objects.json", "sky-perekrestok.objects.json.meta", "manifest.json" }),
			"data, its meta and the record — no planet maps");
		// The directory of DataPath is the sector folder itself, where all three files sit.
		Assert.That(Directory.GetFiles(Path.GetDirectoryName(_a.DataPath)!, "*.png"), Is.Empty,
			"the generator writes no PNG");

		// Files are paired by index, so both results must list files in the same order; the name
		// check above proves this.
		for (var i = 0; i < _a.Files.Count; i++)
		{
			Assert.That(File.ReadAllBytes(_a.Files[i]), Is.EqualTo(File.ReadAllBytes(_b.Files[i])), names[i]);
		}

		// Writing again over the existing folder changes nothing either.
		var before = _a.Files.Select(File.ReadAllBytes).ToList();
		// Writes into folder a again, whose manifest now already holds an objects section. Write
		// must therefore accept its own output as the background record. Later tests reading _a
		// see these rewritten, identical bytes.
		var again = SkySectorObjects.Write(_recipe, Path.GetDirectoryName(_a.DataPath)!);
		for (var i = 0; i < again.Files.Count; i++)
		{
			// Pairs by index as well, on the assumption that the rewrite lists files in the same
			// order as the first write.
			Assert.That(File.ReadAllBytes(again.Files[i]), Is.EqualTo(before[i]), "idempotent: " + names[i]);
		}
	}

	[Test]
	public void Manifest_KeepsTheBackgroundAndReferencesTheObjectsWithHashes()
	{
		// Rebuilds the record SectorDir wrote before Write ran, from the same recipe, so the
		// sections can be compared as JSON strings.
		var before = BackgroundRecord(_recipe);
		var after = JsonNode.Parse(File.ReadAllText(
			Path.Combine(Path.GetDirectoryName(_a.DataPath)!, "manifest.json")))!;

		// Once the objects are added, the format changes to the with-objects value.
		Assert.That(after["format"]!.GetValue<string>(), Is.EqualTo(SkySectorObjects.ManifestFormatWithObjects));

		// The whole background contract is carried over unchanged.
		foreach (var section in new[] { "bakeKey", "background", "speedData" })
		{
			Assert.That(after[section]!.ToJsonString(), Is.EqualTo(before[section]!.ToJsonString()), section);
		}
		// The manifest also records the hash of the sector recipe file the bake came from.
		Assert.That(after["recipe"]!["sectorFileSha256"]!.GetValue<string>(), Is.EqualTo(_recipe.SectorFileSha256));

		var objects = after["objects"]!;
		Assert.That(objects["file"]!.GetValue<string>(), Is.EqualTo("sky-perekrestok.objects.json"));
		// The recorded hash is the line-end-insensitive content hash of the data file, not a plain
		// SHA-256 of its bytes.
		Assert.That(objects["sha256"]!.GetValue<string>(),
			Is.EqualTo(SkyTextContentHash.Sha256(File.ReadAllBytes(_a.DataPath))));

		// It is a text asset: its hash ignores line ends, its size depends on them, so no size.
		Assert.That(objects["bytes"], Is.Null, "text data: size depends on line ends and is not recorded");

		// A fresh generator run on the same recipe is expected to give the same InputHash that the
		// bake recorded.
		var set = CelestialObjectsGenerator.Generate(_recipe.Recipe);
		Assert.That(objects["bakeKey"]!["inputHash"]!.GetValue<string>(), Is.EqualTo(set.InputHash.Value));
		Assert.That(objects["bakeKey"]!["generatorVersion"]!.GetValue<string>(),
			Is.EqualTo(SkyCelestialVersions.Generator));
		// AsObject throws if objects is not a JSON object, which would fail the test before the
		// check.
		Assert.That(objects.AsObject().ContainsKey("maps"), Is.False, "no planet maps in the record");
	}

	// Maps are gone, but an older bake of the same sector may have left them behind.
	[Test]
	public void Write_RemovesThePlanetMapsOfAnOlderBake()
	{
		// A fresh "oldmaps" folder, seeded with a background manifest only.
		var dir = SectorDir("oldmaps", "perekrestok");
		foreach (var legacy in new[] { "sky-perekrestok.planet-main.surface.png", "sky-perekrestok.planet-main.ring0.png" })
		{
			// Three arbitrary bytes stand for an old map, and a one-line text file stands for its
			// meta.
			File.WriteAllBytes(Path.Combine(dir, legacy), [1, 2, 3]);
			File.WriteAllText(Path.Combine(dir, legacy + ".meta"), "guid: x");
		}

		SkySectorObjects.Write(_recipe, dir);

		// The pattern "*.png*" matches both the images and their ".png.meta" files, so both must
		// be gone.
		Assert.That(Directory.GetFiles(dir, "*.png*"), Is.Empty);
	}

	[Test]
	public void Data_HasNoMapReferences()
	{
		// JsonDocument holds pooled memory, so it is disposed at the end of the method.
		using var doc = JsonDocument.Parse(File.ReadAllBytes(_a.DataPath));
		var root = doc.RootElement;

		Assert.That(root.TryGetProperty("maps", out _), Is.False);
		// GetProperty throws if "objects" is missing, which also fails the test.
		foreach (var obj in root.GetProperty("objects").EnumerateArray())
		{
			// Only objects that carry a planet section are checked.
			if (obj.TryGetProperty("planet", out var planet))
			{
				foreach (var legacy in new[] { "surface", "meridianAxis" })
				{
					Assert.That(planet.TryGetProperty(legacy, out _), Is.False, "planet." + legacy);
				}
				// Every planet is expected to have a rings array, since GetProperty throws without
				// one.
				foreach (var ring in planet.GetProperty("rings").EnumerateArray())
				{
					foreach (var legacy in new[] { "map", "referenceAxis" })
					{
						Assert.That(ring.TryGetProperty(legacy, out _), Is.False, "ring." + legacy);
					}
				}
			}
		}

		// A raw text search catches a ".png" reference anywhere, even in keys the checks above do
		// not visit.
		Assert.That(File.ReadAllText(_a.DataPath), Does.Not.Contain(".png"));
	}

	// The background record must have been baked for the same input; otherwise the bridge refuses
	// before writing anything.
	[Test]
	public void Write_RefusesWhenTheBackgroundWasBakedFromAnotherInput()
	{
		var dir = SectorDir("stale", "perekrestok");
		var manifest = Path.Combine(dir, "manifest.json");
		var root = JsonNode.Parse(File.ReadAllText(manifest))!;
		// Rewrites the manifest with the recorded input hash replaced, then expects Write to throw
		// before it creates any file.
		root["bakeKey"]!["inputHash"] = new string('0', 64);
		File.WriteAllText(manifest, root.ToJsonString());

		// Assert.Throws requires exactly this exception type, not a subclass.
		Assert.Throws<SkyRecipeException>(() => SkySectorObjects.Write(_recipe, dir));

		// Nothing of this bake reaches the folder.
		Assert.That(Directory.GetFiles(dir).Select(Path.GetFileName), Is.EqualTo(new[] { "manifest.json" }),
			"nothing written");
	}

	// The checksum is computed on the LF-normalized text, and the validator compares with the same
	// normalization, so a CRLF checkout of the same content still matches — while changed content
	// never does.
	[Test]
	public void Record_DataCheckedOutWithCrlf_StillMatchesTheManifest()
	{
		// Works on a copy so the shared files of folder a keep their baked line ends.
		var dir = CopyOf(_a, "crlf");
		var data = DataIn(dir);
		// The text is normalized to LF first so that the later CRLF write is uniform. For example,
		// "a\r\nb" becomes "a\nb", then "a\r\nb"; without this step it would become "a\r\r\nb".
		var text = File.ReadAllText(data).Replace("\r\n", "\n");
		// File.WriteAllText writes UTF-8 without a byte order mark by default, so only the line
		// ends change between the two checks.
		File.WriteAllText(data, text);
		Assert.That(SkySectorObjects.ValidateRecord(Path.Combine(dir, "manifest.json")), Is.Empty,
			"LF");

		File.WriteAllText(data, text.Replace("\n", "\r\n"));
		Assert.That(SkySectorObjects.ValidateRecord(Path.Combine(dir, "manifest.json")), Is.Empty,
			"CRLF");
	}

	[Test]
	public void TextContentHash_IgnoresOnlyCrlfLineEnds()
	{
		// Encodes with UTF-8 so the hash sees exactly the characters written in each case.
		static byte[] B(string s) { return System.Text.Encoding.UTF8.GetBytes(s); }

		// "a\r\nb\r\n" and "a\nb\n" give one hash, so each CRLF is folded to LF.
		Assert.That(SkyTextContentHash.Sha256(B("a\r\nb\r\n")), Is.EqualTo(SkyTextContentHash.Sha256(B("a\nb\n"))));
		// On LF-only input the content hash equals the plain SHA-256, so nothing besides CRLF is
		// normalized.
		Assert.That(SkyTextContentHash.Sha256(B("a\nb\n")), Is.EqualTo(SkyRecipeJson.Sha256(B("a\nb\n"))),
			"LF text: plain sha256");

		// A lone CR is content, not a line end; so is any other difference.
		Assert.That(SkyTextContentHash.Sha256(B("a\rb")), Is.Not.EqualTo(SkyTextContentHash.Sha256(B("ab"))),
			"a lone CR is content");
		Assert.That(SkyTextContentHash.Sha256(B("a\nb")), Is.Not.EqualTo(SkyTextContentHash.Sha256(B("a\nc"))));
	}

	// Byte changes that are not just line ends still fail the record.
	[Test]
	public void Record_ChangedDataContent_IsRejected()
	{
		// The replacement takes effect only if the baked text holds that exact spaced form and
		// value; otherwise the file stays unchanged and the record would still validate.
		var dir = CopyOf(_a, "changed");
		var data = DataIn(dir);
		File.WriteAllText(data, File.ReadAllText(data)
			.Replace("\"shadowStrength\": 0.8", "\"shadowStrength\": 0.9"));
		// ValidateRecord takes the manifest path, rehashes the data file it names, and reports the
		// mismatch with "sha256" in the message.
		Assert.That(SkySectorObjects.ValidateRecord(Path.Combine(dir, "manifest.json")),
			Has.Some.Contains("sha256"));
	}

	[Test]
	public void Validator_AcceptsWhatWasWritten()
	{
		// Validate takes the data file path, unlike ValidateRecord, which takes the manifest.
		Assert.That(SkySectorObjects.Validate(_a.DataPath), Is.Empty);
	}

	// Re-reading, patching the data and writing it back keeps the old checksum; the validator is
	// what refuses it.
	[Test]
	public void Validator_RejectsMapReferences()
	{
		var dir = CopyOf(_a, "maps");
		var data = JsonNode.Parse(File.ReadAllText(DataIn(dir)))!;
		data["maps"] = new JsonArray();
		File.WriteAllText(DataIn(dir), data.ToJsonString());
		// Even an empty maps array is reported, so its presence, not its content, is what fails.
		Assert.That(SkySectorObjects.Validate(DataIn(dir)), Has.Some.Contains("maps"));

		var dir2 = CopyOf(_a, "surfacemap");
		var data2 = JsonNode.Parse(File.ReadAllText(DataIn(dir2)))!;
		// Single throws unless exactly one object has kind "planet".
		var planet = data2["objects"]!.AsArray()
			.Single(o => o!["kind"]!.GetValue<string>() == "planet")!["planet"]!.AsObject();
		planet["surface"] = new JsonObject { ["map"] = "planet-main.surface" };
		planet["rings"]![0]!.AsObject()["map"] = "planet-main.ring0";
		File.WriteAllText(DataIn(dir2), data2.ToJsonString());
		// Both errors come from one call, so the validator is expected to report every problem
		// rather than stop at the first.
		var errors = SkySectorObjects.Validate(DataIn(dir2));
		Assert.That(errors, Has.Some.Contains("surface map"));
		Assert.That(errors, Has.Some.Contains("ring map"));
	}

	[Test]
	public void Data_CarriesTheKeyLightObjectsAndTheirKey()
	{
		using var doc = JsonDocument.Parse(File.ReadAllBytes(_a.DataPath));
		var root = doc.RootElement;
		var set = CelestialObjectsGenerator.Generate(_recipe.Recipe);

		Assert.That(root.GetProperty("format").GetString(), Is.EqualTo(SkySectorObjects.DataFormat));
		// The data file carries the objects input hash the generator computed, which ties it to
		// the recipe.
		Assert.That(root.GetProperty("bakeKey").GetProperty("inputHash").GetString(), Is.EqualTo(set.InputHash.Value));

		var light = root.GetProperty("light");
		Assert.That(light.GetProperty("primaryObjectId").GetString(), Is.EqualTo("sun:main"));
		// Direction and colour are read as doubles. Within(1e-6) allows for rounding when numbers
		// pass through JSON.
		var dir = light.GetProperty("direction").EnumerateArray().Select(e => e.GetDouble()).ToArray();
		Assert.That(dir, Is.EqualTo(new[] { set.Light.Direction.X, set.Light.Direction.Y, set.Light.Direction.Z }).Within(1e-6));
		var color = light.GetProperty("linearColor").EnumerateArray().Select(e => e.GetDouble()).ToArray();
		Assert.That(color, Is.EqualTo(new[] { set.Light.LinearColor.R, set.Light.LinearColor.G, set.Light.LinearColor.B }).Within(1e-6));
		Assert.That(light.GetProperty("nightFamily").GetProperty("familyId").GetString(), Is.EqualTo("Amber"));
		// These fields are checked for presence only; their values come from the generator.
		foreach (var name in new[] { "intensity", "ambient", "shadowStrength", "temperatureKelvin", "colorGrading" })
		{
			Assert.That(light.TryGetProperty(name, out _), Is.True, name);
		}
		Assert.That(light.GetProperty("ambient").GetProperty("mode").GetString(), Is.EqualTo("Trilight"));
		// Each ambient leg must be a three-element array.
		foreach (var leg in new[] { "sky", "equator", "ground" })
		{
			Assert.That(light.GetProperty("ambient").GetProperty(leg).GetArrayLength(), Is.EqualTo(3), leg);
		}

		// Single throws unless exactly one object has id "sun:main".
		var sun = root.GetProperty("objects").EnumerateArray()
			.Single(o => o.GetProperty("id").GetString() == "sun:main");
		var star = sun.GetProperty("star");
		foreach (var name in new[] { "brightness", "limbDarkening", "coronaIntensity", "coronaOuterRadius",
			"coronaIrregularity", "haloIntensity", "haloRadius", "maxRadiance", "coreWhite", "colorAuthored", "surface" })
		{
			Assert.That(star.TryGetProperty(name, out _), Is.True, name);
		}
		foreach (var name in new[] { "mode", "strength", "scale", "octaves", "granulationContrast", "laneStrength",
			"cellScale", "cellContrast", "spotAmount", "spotScale", "faculaeAmount", "seed" })
		{
			Assert.That(star.GetProperty("surface").TryGetProperty(name, out _), Is.True, "surface." + name);
		}

		// One JSON entry per generated object, no more and no fewer.
		Assert.That(root.GetProperty("objects").GetArrayLength(), Is.EqualTo(set.Objects.Count));
	}

	// The planet shading parameters the renderer cannot derive itself: shader class, seed bytes,
	// surface colours, the solved band contrast, storms, moons, craters, the spot, and the ring's
	// colour, solved gap centres and profiles.
	[Test]
	public void Data_CarriesThePlanetShaderParameters()
	{
		using var doc = JsonDocument.Parse(File.ReadAllBytes(_a.DataPath));
		var planetObj = doc.RootElement.GetProperty("objects").EnumerateArray()
			.Single(o => o.GetProperty("kind").GetString() == "planet");
		var planet = planetObj.GetProperty("planet");
		var shading = planet.GetProperty("shading");
		// Single throws unless exactly one generated object has a Planet; its shading gives the
		// solved values to compare against.
		var solved = CelestialObjectsGenerator.Generate(_recipe.Recipe).Objects
			.Single(o => o.Planet != null).Planet!.Shading;

		// The shader class is stored as the integer value of the enum.
		Assert.That(shading.GetProperty("shaderClass").GetInt32(), Is.EqualTo((int)PlanetShaderClass.GasGiant));
		Assert.That(shading.GetProperty("seedBytes").GetArrayLength(), Is.EqualTo(4));
		Assert.That(shading.GetProperty("surfaceColors").GetArrayLength(), Is.EqualTo(12));
		Assert.That(shading.GetProperty("bandContrast").GetDouble(), Is.EqualTo(solved.BandContrast).Within(1e-9));
		Assert.That(shading.GetProperty("storms").GetArrayLength(), Is.EqualTo(solved.Storms.Count));
		Assert.That(shading.GetProperty("moons").GetArrayLength(), Is.EqualTo(solved.Moons.Count));
		// This recipe's planet is a gas giant, so its craters array is empty.
		Assert.That(shading.GetProperty("craters").GetArrayLength(), Is.EqualTo(0), "craters — only on the rocky planet");
		foreach (var name in new[] { "insideLimb", "bandFrequency", "bandWarp", "ambientLight", "limbDarkening", "rockyLook" })
		{
			Assert.That(shading.TryGetProperty(name, out _), Is.True, name);
		}
		var spot = shading.GetProperty("spot");
		Assert.That(spot.GetProperty("style").GetString(), Is.EqualTo("Rust"));
		Assert.That(spot.GetProperty("center").GetArrayLength(), Is.EqualTo(3));
		Assert.That(spot.GetProperty("color").GetArrayLength(), Is.EqualTo(3));
		foreach (var name in new[] { "semiMajor", "elongation", "contrast", "swirlPhase", "wake" })
		{
			Assert.That(spot.TryGetProperty(name, out _), Is.True, "spot " + name);
		}

		// Takes the first ring; indexing throws if the rings array is empty.
		var ring = planet.GetProperty("rings")[0];
		var ringShading = ring.GetProperty("shading");
		// The ring colour has four components, one more than the three-element colours above.
		Assert.That(ringShading.GetProperty("color").GetArrayLength(), Is.EqualTo(4));
		Assert.That(ringShading.GetProperty("gapCenters").GetArrayLength(), Is.EqualTo(2));
		foreach (var name in new[] { "densityProfile", "materialProfile", "zoneDensity", "gapWidths" })
		{
			Assert.That(ringShading.TryGetProperty(name, out _), Is.True, "ring " + name);
		}
	}

	// A planet record without the shading object is rejected: the renderer may derive nothing.
	[Test]
	public void Validator_RejectsAPlanetWithoutShaderParameters()
	{
		// Removes the planet's shading object from a copy and expects an error naming "planet
		// shading".
		var dir = CopyOf(_a, "noshading");
		var data = JsonNode.Parse(File.ReadAllText(DataIn(dir)))!;
		data["objects"]!.AsArray()
			.Single(o => o!["kind"]!.GetValue<string>() == "planet")!
			["planet"]!.AsObject().Remove("shading");
		File.WriteAllText(DataIn(dir), data.ToJsonString());

		Assert.That(SkySectorObjects.Validate(DataIn(dir)), Has.Some.Contains("planet shading"));

		// The same check one level down: a ring without its shading object.
		var dir2 = CopyOf(_a, "noringshading");
		var data2 = JsonNode.Parse(File.ReadAllText(DataIn(dir2)))!;
		data2["objects"]!.AsArray()
			.Single(o => o!["kind"]!.GetValue<string>() == "planet")!
			["planet"]!["rings"]![0]!.AsObject().Remove("shading");
		File.WriteAllText(DataIn(dir2), data2.ToJsonString());
		Assert.That(SkySectorObjects.Validate(DataIn(dir2)), Has.Some.Contains("ring shading"));
	}

	// Asset GUIDs are stable per history, sector and file, and the meta files carry them.
	[Test]
	public void UnityMeta_StableGuidOfTheData()
	{
		var dir = Path.GetDirectoryName(_a.DataPath)!;
		// Checks every meta file in the folder, whichever assets it belongs to.
		foreach (var meta in Directory.GetFiles(dir, "*.meta"))
		{
			var text = File.ReadAllText(meta);
			// Strips the ".meta" suffix to get the asset name, e.g.
			// "sky-perekrestok.objects.json.meta" becomes "sky-perekrestok.objects.json".
			var asset = Path.GetFileName(meta)[..^".meta".Length];
			Assert.That(text, Does.Contain("guid: " + SkyUnityImport.GuidForObjectFile("nachalo", "perekrestok", asset)),
				asset);
			// Meta files are written with LF only.
			Assert.That(text, Does.Not.Contain("\r"), asset);
		}

		// The same file name in another sector gets a different GUID, so the sector key feeds the
		// GUID.
		Assert.That(SkyUnityImport.GuidForObjectFile("nachalo", "perekrestok", "a.json"),
			Is.Not.EqualTo(SkyUnityImport.GuidForObjectFile("nachalo", "severny", "a.json")));
		// The data file's meta names a text-script importer.
		Assert.That(File.ReadAllText(Path.Combine(dir, "sky-perekrestok.objects.json.meta")),
			Does.Contain("TextScriptImporter:"));
	}

	// None of the four committed sectors still carries a generated map.
	[Category("LeftOut")]
	[Test]
	public void CommittedSectors_HaveNoPlanetMaps()
	{
		// GetFiles throws DirectoryNotFoundException if a committed sector folder is missing,
		// which also fails the test.
		foreach (var key in Sectors)
		{
			Assert.That(Directory.GetFiles(CommittedSectorDirectory(key), "*.png*"), Is.Empty, key);
		}
	}

	[Test]
	public void Cli_ObjectsCommandWritesAndRequiresOut()
	{
		// The severny folder gets its own background manifest so the CLI write passes the input
		// check.
		var dir = SectorDir("cli", "severny");
		using var stdout = new StringWriter();
		using var stderr = new StringWriter();
		// Runs the CLI in process, with writers standing in for the console streams.
		var rc = SkyBakeCli.Run(
			["objects", "--recipe", Path.Combine(RecipeDir, "severny.json"), "--out", dir], stdout, stderr);
		// On failure, whatever the CLI wrote to stderr becomes the assertion message.
		Assert.That(rc, Is.EqualTo(0), stderr.ToString());
		Assert.That(File.Exists(Path.Combine(dir, "sky-severny.objects.json")), Is.True);

		// The same command without --out must return 1; the writers are reused because only the
		// return code is checked.
		Assert.That(SkyBakeCli.Run(["objects", "--recipe", Path.Combine(RecipeDir, "severny.json")],
			stdout, stderr), Is.EqualTo(1), "--out required");
	}

	// The background input hash of each sector matches its recorded bake.
	[Category("LeftOut")]
	[TestCase("perekrestok", "c5151006ddafaa9c54395573e8191baca2b4311183b99025b95edd31b8af8db2")]
	[TestCase("severny", "bfe2f2b9a540f6eaa9d3e737d4372e5bd575ba7fb4168e290792fb1918724718")]
	[TestCase("tianya", "5214d156c1c1f83ce65e35191834c20fe2cebb0a3d76022fa9f6d6e5cba1fb94")]
	[TestCase("bridgeport", "ed6c0b20d60e010aa1e663750fecdd143a51d35a02703723ea0a2e230dce028c")]
	public void BackgroundInput_MatchesTheRecordedBake(string key, string expectedHash)
	{
		var bg = SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json"));
		// The smooth background input hash is a different value from the objects input hash used
		// further down.
		Assert.That(SkyGenerationInput.Create(bg.Recipe).SmoothBackgroundInputHash.Value, Is.EqualTo(expectedHash));
	}

	// The objects record exists for all four committed sectors and stays current and intact.
	[Category("LeftOut")]
	[TestCase("perekrestok", "0bd7a0c89c55899eb81e3fdfefcbf4fea5bfeef1a3b8e1642d6fe6b6883a6155")]
	[TestCase("severny", "42cf80c73add02603bba742ef39352f8030b0a82f2790b6df60051fc7bbad223")]
	[TestCase("tianya", "53ffecc291c92be636d9cab4337bbe584c7846f912a0b012f2686dc969577911")]
	[TestCase("bridgeport", "b576528202221a70dba706d6647153ebdd3d79052e540b7f23eac85f5ba3fa7a")]
	public void CommittedObjects_AreCurrentAndIntact(string key, string expectedHash)
	{
		// DataFileName(key) gives the data file name within the committed sector folder.
		var data = Path.Combine(CommittedSectorDirectory(key), SkySectorObjects.DataFileName(key));
		Assert.That(SkySectorObjects.Validate(data), Is.Empty);

		var recipe = SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json"));
		var bytes = File.ReadAllBytes(data);
		using var doc = JsonDocument.Parse(bytes);
		// When this fails, the message tells the maintainer to rerun the objects bake for that
		// key.
		Assert.That(doc.RootElement.GetProperty("bakeKey").GetProperty("inputHash").GetString(),
			Is.EqualTo(SkyGenerationInput.Create(recipe.Recipe).CelestialObjectsInputHash.Value),
			key + ": rerun skybake objects");

		// The recorded hash pins the committed bytes.
		Assert.That(SkyTextContentHash.Sha256(bytes), Is.EqualTo(expectedHash));
	}

	/// <summary>
	/// Builds the minimal manifest the objects bake expects to find: the sector key, a bake key
	/// whose input hash is the recipe's smooth background hash (the value Write checks), a fixed
	/// generator version, a background file entry, and a speedData flag. No background file is
	/// written; only the record is needed.
	/// </summary>
	internal static JsonObject BackgroundRecord(SkySectorRecipeFile recipe)
	{
		return new JsonObject
		{
			["sectorKey"] = recipe.SectorKey,
			["bakeKey"] = new JsonObject
			{
				["inputHash"] = SkyGenerationInput.Create(recipe.Recipe).SmoothBackgroundInputHash.Value,
				["generatorVersion"] = "sky-nebula-lookdev-v2-cs-5",
			},
			["background"] = new JsonObject
			{
				["file"] = "synthetic.cube.exr",
			},
			["speedData"] = new JsonObject {["delivered"] = false },
		};
	}

	/// <summary>
	/// Meta files end in ".meta", so only the data file matches. Single throws if a folder has none
	/// or more than one.
	/// </summary>
	private static string DataIn(string dir)
	{
		return Directory.GetFiles(dir, "*.objects.json").Single();
	}

	/// <summary>
	/// Copies every file of a result flat into _root/name and returns that folder. The manifest
	/// names the data file by file name, so the copy validates in place. Overwrite lets a name be
	/// reused.
	/// </summary>
	private string CopyOf(SkyObjectsResult result, string name)
	{
		var dir = Path.Combine(_root, name);
		Directory.CreateDirectory(dir);
		foreach (var file in result.Files)
		{
			File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), overwrite: true);
		}
		return dir;
	}

	/// <summary>
	/// Committed sector output lives in the client's asset tree, one folder per sector key.
	/// </summary>
	private static string CommittedSectorDirectory(string key)
	{
		return Path.Combine(RepositoryRoot(), "src", "clients", "unity", "Assets", "_Project",
			"Sky", "Generated", key);
	}

	/// <summary>
	/// Walks up from the test output directory to the first folder that holds
	/// ALRALOR.sln. The committed sector tests depend on running inside the
	/// repository tree and fail when they run outside it.
	/// </summary>
	private static string RepositoryRoot()
	{
		// Starts from the test output directory and climbs one parent per step until the root is
		// reached.
		var directory = TestContext.CurrentContext.TestDirectory;
		for (var current = new DirectoryInfo(directory); current != null; current = current.Parent)
		{
			if (File.Exists(Path.Combine(current.FullName, "ALRALOR.sln")))
			{
				return current.FullName;
			}
		}
		// Thrown when no ancestor holds the solution file, for example when tests run from a
		// copied output folder.
		throw new DirectoryNotFoundException("U2 repository root not found from the test directory.");
	}
}
