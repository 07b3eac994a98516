/*
 * Checks the four start-region sky recipes shipped under configs/sky/nachalo in the test output
 * directory. Each recipe must load through SkyRecipeJson.Load, validate, match its expected sector
 * id and nebula family, and name the current generator in its provenance. Other tests compare the
 * recipe set with the galaxy region manifest, check which seeds are shared or distinct, keep the
 * nebula axis, primary light and galaxies inside elevation bands, and bake small cubes to confirm
 * four distinguishable display hues. Negative tests edit copies made by TempCopy in fresh temp
 * directories, and the TearDown method deletes every directory recorded in _temp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary>
/// Roster 16.10 in the Sky v5 recipe: the four sector recipes of the start
/// region. They load and validate, they cover the region manifest, their
/// main details sit in the player's view, and they give four different
/// night skies.
/// </summary>
[TestFixture]
public sealed class StartRegionSkyTests
{
    /// <summary>
    /// Resolved against AppContext.BaseDirectory, so the recipe JSON files must be copied into the
    /// test output; every loading test and TempCopy read from here.
    /// </summary>
    private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

    /// <summary>
    /// The key is both the file name without ".json" and the label in assertion messages; the
    /// Placement test pairs its axes list with these entries by index, so this order also decides
    /// which pair is exempted there.
    /// </summary>
    private static readonly (string Key, int SectorId, string Family)[] Expected =
    {
        ("perekrestok", 1, "Amber"),
        ("severny",     2, "Azure"),
        ("tianya",      3, "Crimson"),
        ("bridgeport",  4, "Emerald"),
    };

    /// <summary>
    /// Builds "&lt;RecipeDir&gt;/&lt;key&gt;.json"; the negative tests show Load throws
    /// SkyRecipeException on bad input, so a broken shipped recipe fails with that exception
    /// instead of a normal assertion.
    /// </summary>
    private static SkySectorRecipeFile Load(string key) =>
        SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json"));

    [Test]
    public void Recipes_AllFourSectorsLoadAndPassTheSkyV5Validator()
    {
        // The key is passed as the assertion message so a failure names the sector.
        foreach ((string key, int sectorId, string family) in Expected)
        {
            SkySectorRecipeFile file = Load(key);
            Assert.That(SectorVisualRecipeValidator.Validate(file.Recipe).IsValid, Is.True, key);
            Assert.That(file.SectorId, Is.EqualTo(sectorId), key);
            // The ! only silences the nullable warning; a recipe without a nebula fails here with
            // a NullReferenceException.
            Assert.That(file.Recipe.Nebula!.FamilyId, Is.EqualTo(family), key);
            // The recipe must name the current generator version.
            Assert.That(file.Recipe.Nebula.GeneratorVersion, Is.EqualTo(NebulaCubeBaker.GeneratorVersion), key);
            // The range is inclusive, so one galaxy up to GalaxyComponent.MaxPerSector passes and
            // an empty list fails.
            Assert.That(file.Recipe.Galaxies.Count, Is.InRange(1, GalaxyComponent.MaxPerSector), key);
        }
    }

    [Test]
    public void Recipes_ProvenanceNamesTheCurrentGeneratorAndSpeedDataVersions()
    {
        foreach ((string key, _, _) in Expected)
        {
            // Single throws when there is no entry with this source id or more than one, so this
            // also requires exactly one generator source.
            SkySourceProvenance source = Load(key).Recipe.Provenance.Sources
                .Single(s => s.SourceId == "source:u2-sky-generator");
            Assert.That(source.SourceVersion, Is.EqualTo(NebulaCubeBaker.GeneratorVersion), key);
            // Expected value is "generator:" plus the version plus a fixed suffix; for a version
            // "x" it would be "generator:x+sky-speed-spectral-v6-cs-2".
            Assert.That(
                source.ContentIdentity,
                Is.EqualTo("generator:" + NebulaCubeBaker.GeneratorVersion + "+sky-speed-spectral-v6-cs-2"),
                key);
        }
    }

    [Test]
    public void Recipes_CoverExactlyTheEnabledSectorsOfTheRegionManifest()
    {
        using JsonDocument doc = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json")));
        // Only sectors with "enabled" true count; the ids are sorted so the comparison ignores
        // file order, and GetProperty throws if a sector lacks either property.
        int[] manifestIds = doc.RootElement.GetProperty("sectors").EnumerateArray()
            .Where(s => s.GetProperty("enabled").GetBoolean())
            .Select(s => s.GetProperty("sectorId").GetInt32())
            .OrderBy(x => x).ToArray();

        // Every JSON file except region.json is loaded as a sector recipe, and the sorted ids must
        // equal the manifest ids exactly, so a missing recipe, an extra one or a recipe for a
        // disabled sector fails.
        Assert.That(Directory.GetFiles(RecipeDir, "*.json").Where(p => Path.GetFileName(p) != "region.json")
                .Select(p => SkyRecipeJson.Load(p).SectorId).OrderBy(x => x).ToArray(), Is.EqualTo(manifestIds));
        // Only perekrestok is checked for the region id, against the manifest's galaxyId.
        Assert.That(Load("perekrestok").RegionId,
            Is.EqualTo(doc.RootElement.GetProperty("galaxyId").GetString()));
    }

    [Test]
    public void Recipes_OwnNebulaPerSector_SharedRegionSeedForConstellations()
    {
        // files keeps the order of Expected.
        IReadOnlyList<SkySectorRecipeFile> files = Expected.Select(e => Load(e.Key)).ToList();

        // A distinct count of 1 means all four sectors share the value; a count of 4 means all
        // four differ.
        Assert.That(files.Select(f => f.Recipe.RegionSeed).Distinct().Count(), Is.EqualTo(1), "one region seed");
        Assert.That(files.Select(f => f.Recipe.Constellations!.GroupCount).Distinct().Count(), Is.EqualTo(1));
        Assert.That(files.Select(f => f.Recipe.SectorSeed).Distinct().Count(), Is.EqualTo(4), "own seed per sector");
        Assert.That(files.Select(f => f.Recipe.Nebula!.ShapeSeed).Distinct().Count(), Is.EqualTo(4), "own nebula shape seed");
        Assert.That(files.Select(f => f.Recipe.Nebula!.FamilyId).Distinct().Count(), Is.EqualTo(4), "own family per sector");
        // Only two distinct DNA values are required, so sectors may share one.
        Assert.That(files.Select(f => f.Recipe.Nebula!.Dna).Distinct().Count(), Is.GreaterThanOrEqualTo(2), "both archetypes in use");
        Assert.That(files.Select(f => f.Recipe.ScopeKey).Distinct().Count(), Is.EqualTo(4));

        // Pins perekrestok's nebula shape seed to 202.
        Assert.That(Load("perekrestok").Recipe.Nebula!.ShapeSeed, Is.EqualTo(202UL),
            "accepted wall shape of 16.10");
    }

    /// <summary>
    /// The nebula, the primary star and the galaxies of each sector sit near
    /// the player's horizon, and the nebulae of different sectors face
    /// different ways.
    /// </summary>
    [Test]
    public void Placement_MainDetailsSitInThePlayersView_AndNebulaeFaceDifferentWays()
    {
        // One nebula axis per sector, in Expected order, for the pairwise check after the loop.
        List<SkyVec3> axes = new List<SkyVec3>();
        foreach ((string key, _, _) in Expected)
        {
            SectorVisualRecipe recipe = Load(key).Recipe;
            // The recipe becomes generator input, the region is derived from that input's region
            // part, the sector from both, and region.Axis is then mapped into cube space by
            // CubeDirectionOf.
            NebulaSectorRecipe g = NebulaRecipeBinding.ToGeneratorInput(recipe);
            NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(g.Region);
            NebulaSector sector = NebulaRecipeBinding.DeriveSector(g, region);
            SkyVec3 axis = NebulaCubeBaker.CubeDirectionOf(region, sector, region.Axis);
            axes.Add(axis);

            // The nebula axis must lie between 20 degrees below and 8 degrees above the horizon.
            Assert.That(
                SkyBakePipeline.AzEl(axis).ElevationDeg,
                Is.InRange(-20.0, 8.0), key + " nebula");

            // The primary light is the object whose Id equals PrimaryCelestialObjectId; Single
            // fails if none or several match. Its direction is used as stored, without
            // CubeDirectionOf.
            SkyDirection sunDir = recipe.CelestialObjects.Single(o => o.Id == recipe.Lighting.PrimaryCelestialObjectId).Direction;
            Assert.That(
                SkyBakePipeline.AzEl(new SkyVec3(sunDir.X, sunDir.Y, sunDir.Z)).ElevationDeg,
                Is.InRange(3.0, 15.0), key + " sun");

            if (key is "severny" or "tianya")
            {
                // In these two sectors the nebula is centred on its
                // illuminating star.
                SkyVec3 tipDir = axis.Normalized();
                SkyVec3 starDir = NebulaRecipeBinding.PrimaryIlluminator(recipe)!.CubeDirection;
                // Angle in degrees from the acos of the dot product, clamped to [-1, 1] so
                // rounding cannot make Acos return NaN.
                double tip = Math.Acos(Math.Clamp(tipDir.Dot(starDir), -1, 1)) * 180 / Math.PI;
                Assert.That(tip, Is.LessThan(1),
                    key + ": nebula surrounds its illuminating star");
            }

            foreach (GalaxyComponent g2 in recipe.Galaxies)
            {
                // Galaxies go through the same CubeDirectionOf mapping as the nebula axis but get
                // a wider band, -25 to 12 degrees.
                SkyVec3 cube = NebulaCubeBaker.CubeDirectionOf(region, sector, new SkyVec3(g2.Direction.X, g2.Direction.Y, g2.Direction.Z));
                Assert.That(
                    SkyBakePipeline.AzEl(cube).ElevationDeg,
                    Is.InRange(-25.0, 12.0), key + " galaxy");
            }
        }

        // Visits each pair with a before b once, six pairs for four sectors; each pair except the
        // exempted one must be more than 25 degrees apart.
        for (int a = 0; a < axes.Count; a++)
        {
            for (int b = a + 1; b < axes.Count; b++)
            {
                // perekrestok and severny may face the same way.
                if (Expected[a].Item1 == "perekrestok" && Expected[b].Item1 == "severny")
                {
                    // The exemption matches only when perekrestok comes before severny in
                    // Expected.
                    continue;
                }

                // Same clamped acos; perpendicular axes give acos(0), which is 90 degrees.
                double degrees = Math.Acos(Math.Clamp(axes[a].Normalized().Dot(axes[b].Normalized()), -1, 1))
                    * 180 / Math.PI;
                Assert.That(
                    degrees,
                    Is.GreaterThan(25.0),
                    string.Format(CultureInfo.InvariantCulture, "{0} vs {1}: nebulae face different ways", Expected[a].Item1, Expected[b].Item1));
            }
        }
    }

    [Test]
    public void Recipe_UnknownFieldIsRejected()
    {
        // TempCopy gives a private copy of the whole recipe directory, so edits never touch the
        // shipped files and region.json stays beside the edited recipe.
        string dir = TempCopy();
        string path = Path.Combine(dir, "perekrestok.json");
        // Misspelling the sectorSeed key must make Load throw, so an unknown JSON field is an
        // error and is not ignored.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"sectorSeed\"", "\"sectorSeeed\"", StringComparison.Ordinal));
        Assert.Throws<SkyRecipeException>(() => SkyRecipeJson.Load(path));
    }

    [Test]
    public void Recipe_RegionMustBeANeighbourFile()
    {
        string dir = TempCopy();
        string path = Path.Combine(dir, "perekrestok.json");
        // A region reference that is not a bare neighbour file name must make Load throw.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"region.json\"", "\"../nachalo/region.json\"", StringComparison.Ordinal));
        Assert.Throws<SkyRecipeException>(() => SkyRecipeJson.Load(path));
    }

    [Test]
    public void Recipe_FamilyOutsideThePaletteVersionIsRejectedByTheValidator()
    {
        string dir = TempCopy();
        string path = Path.Combine(dir, "perekrestok.json");
        // Swaps the family for a name absent from the palette; the exception message must carry
        // the UnknownNebulaFamily code, so Load reports validator codes in its text.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Amber\"", "\"IndigoDust\"", StringComparison.Ordinal));
        SkyRecipeException e = Assert.Throws<SkyRecipeException>(() => SkyRecipeJson.Load(path));
        Assert.That(e!.Message, Does.Contain(SkyValidationCodes.UnknownNebulaFamily));
    }

    /// <summary>
    /// Palette 2: four night families. Each has three dark, tinted anchors,
    /// well-formed hex colours and its factors in range.
    /// </summary>
    [Test]
    public void PaletteV2_FourColourNightFamilies()
    {
        IReadOnlyList<NebulaFamily> v2 = NebulaPaletteCatalog.Families(NebulaPaletteCatalog.Version2);
        // Compared in order, so the catalogue must list the families in exactly this sequence.
        Assert.That(v2.Select(f => f.Name), Is.EqualTo(new[] { "Amber", "Azure", "Crimson", "Emerald" }));

        foreach (NebulaFamily f in v2)
        {
            Assert.That(f.Anchor.Count, Is.EqualTo(3), f.Name);
            foreach (string hex in f.Anchor.Concat(new[] { f.NebulaHalpha, f.NebulaOxygen, f.NebulaHaze, f.Dust, f.Band, f.Ambient }))
            {
                // Lower-case hex only: "#1A2B3C" fails this pattern.
                Assert.That(hex, Does.Match("^#[0-9a-f]{6}$"), f.Name);
            }

            Assert.That(f.HotFraction, Is.InRange(0.0, 1.0), f.Name);
            Assert.That(f.StarDensity, Is.InRange(0.5, 1.5), f.Name);
            Assert.That(f.Saturation, Is.InRange(0.5, 1.5), f.Name);

            foreach (string anchor in f.Anchor)
            {
                int[] c = Rgb(anchor);
                // Relative luminance with the 0.2126, 0.7152 and 0.0722 weights over channels
                // linearised by Lin; below 0.02 counts as night.
                double lum = 0.2126 * Lin(c[0]) + 0.7152 * Lin(c[1]) + 0.0722 * Lin(c[2]);
                Assert.That(lum, Is.LessThan(0.02), f.Name + " " + anchor + " is night");
                // Spread between largest and smallest channel; channels 10, 12, 20 give 10 and
                // pass, a grey 12, 12, 12 gives 0 and fails.
                Assert.That(c.Max() - c.Min(), Is.GreaterThanOrEqualTo(6), f.Name + " " + anchor + " has a tint");
            }
        }

        // Get must return the very instance held in Amber, and an unknown name throws instead of
        // returning null.
        Assert.That(NebulaPaletteCatalog.Get(NebulaPaletteCatalog.Version2, "Amber"), Is.SameAs(NebulaPaletteCatalog.Amber));
        Assert.Throws<ArgumentOutOfRangeException>(() => NebulaPaletteCatalog.Get(NebulaPaletteCatalog.Version2, "IndigoDust"));
    }

    /// <summary>
    /// Four sectors give four different skies, each led by the main hue of
    /// its family as seen through the display tonemap, with the hues of any
    /// two sectors at least 15 degrees apart.
    /// </summary>
    [Test]
    public void FourSectors_FourDifferentSkies_EachWithItsOwnMainHue()
    {
        // means holds the mean display RGB per sector; faces holds the flattened baked data for
        // the inequality check.
        Dictionary<string, double[]> means = new Dictionary<string, double[]>();
        Dictionary<string, float[]> faces = new Dictionary<string, float[]>();
        foreach ((string key, _, _) in Expected)
        {
            float[] tonemapped = NebulaRecipeBinding.BakeCube(Load(key).Recipe, 16).Faces.SelectMany(f => f).ToArray();
            faces[key] = tonemapped;
            // Converts to display values with the display saturation of the sector's version-2
            // family.
            float[] display = SkyTonemap.ToSrgb(
                tonemapped,
                SkyTonemap.DisplaySaturation(NebulaPaletteCatalog.Get(NebulaPaletteCatalog.Version2, Load(key).Recipe.Nebula!.FamilyId)),
                0.045,
                5.0);
            double[] mean = new double[3];
            for (int i = 0; i < display.Length; i++)
            {
                // Treats the array as RGB triples, so each channel becomes the average over
                // Length/3 pixels; values r1, g1, b1, r2, g2, b2 give mean[0] = (r1 + r2) / 2.
                mean[i % 3] += display[i] * 3.0 / display.Length;
            }

            means[key] = mean;
        }

        // The baked faces of any two sectors must differ.
        List<string> keys = means.Keys.ToList();
        for (int a = 0; a < keys.Count; a++)
        {
            for (int b = a + 1; b < keys.Count; b++)
            {
                // NUnit compares arrays element by element, so this fails only when every float of
                // two sectors matches.
                Assert.That(faces[keys[a]], Is.Not.EqualTo(faces[keys[b]]), keys[a] + " vs " + keys[b]);
            }
        }

        // The leading display channel of each sky matches its family.
        Assert.That(Main(means["perekrestok"]), Is.EqualTo(0),
            "amber: red-yellow leads " + Fmt(means["perekrestok"]));
        Assert.That(Main(means["severny"]), Is.EqualTo(2),
            "azure: blue leads " + Fmt(means["severny"]));
        Assert.That(Main(means["tianya"]), Is.EqualTo(0),
            "crimson: red leads " + Fmt(means["tianya"]));
        Assert.That(Main(means["bridgeport"]), Is.EqualTo(1),
            "emerald: green leads " + Fmt(means["bridgeport"]));

        for (int a = 0; a < keys.Count; a++)
        {
            for (int b = a + 1; b < keys.Count; b++)
            {
                // Hue gap around the colour circle: hues 350 and 10 give 340, and the next line
                // turns that into 20.
                double dh = Math.Abs(Hue(means[keys[a]]) - Hue(means[keys[b]]));
                dh = Math.Min(dh, 360 - dh);
                Assert.That(
                    dh,
                    Is.GreaterThanOrEqualTo(15.0),
                    string.Format(CultureInfo.InvariantCulture, "{0} {1} vs {2} {3}", keys[a], Fmt(means[keys[a]]), keys[b], Fmt(means[keys[b]])));
            }
        }

        // Index of the largest channel, with ties going to the lower index: equal red and blue
        // give 0.
        int Main(double[] q) => q[0] >= q[1] && q[0] >= q[2] ? 0 : q[1] >= q[2] ? 1 : 2;
        static string Fmt(double[] r) => string.Join(", ", r.Select(v => v.ToString("F3", CultureInfo.InvariantCulture)));
        // HSV hue of an RGB triple, in degrees
        static double Hue(double[] s)
        {
            double max = s.Max();
            double min = s.Min();
            double d = max - min;
            // For (0.3, 0.2, 0.1), red is max, d is 0.2 and h is 0.5, so hue 30; the +6 then %6
            // keeps red-led hues positive, so (0.3, 0.1, 0.2) gives 5.5, hue 330.
            double h = s[0] == max ? ((s[1] - s[2]) / d % 6 + 6) % 6 : s[1] == max ? (s[2] - s[0]) / d + 2 : (s[0] - s[1]) / d + 4;
            return h * 60;
        }
    }

    /// <summary>
    /// Reads the two-digit channels after '#'; the pattern check above ensures the string has that
    /// form.
    /// </summary>
    private static int[] Rgb(string hex) =>
        new[]
        {
            int.Parse(hex.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(hex.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(hex.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// Scales a 0 to 255 channel to 0 to 1 before linearising.
    /// </summary>
    private static double Lin(int c) => SkyDisplay.SrgbToLinear(c / 255.0);

    /// <summary>
    /// Directories created by TempCopy during the current test; RemoveTemp empties the list after
    /// each test.
    /// </summary>
    private readonly List<string> _temp = new List<string>();

    [TearDown]
    public void RemoveTemp()
    {
        foreach (string dir in _temp)
        {
            if (Directory.Exists(dir))
            {
                // Deletes recursively; the Exists check skips directories that are already gone.
                Directory.Delete(dir, true);
            }
        }

        _temp.Clear();
    }

    private string TempCopy()
    {
        // The "N" GUID format gives 32 hex digits without hyphens, so each call gets its own
        // directory.
        string dir = Path.Combine(Path.GetTempPath(), "u2-skybake-recipe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        _temp.Add(dir);
        // Copies every JSON file, region.json included, so a load in the copy can resolve its
        // neighbour region file.
        foreach (string file in Directory.GetFiles(RecipeDir, "*.json"))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }

        return dir;
    }
}
