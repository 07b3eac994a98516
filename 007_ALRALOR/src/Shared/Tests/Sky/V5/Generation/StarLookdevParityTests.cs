/*
 * Checks a generated star catalog and star cube faces against stored lookdev reference data. Each
 * case is baked only once, through a shared cache. Nebula faces are baked for all six cube faces
 * to fill the attenuation and band inputs. A catalog is built from those inputs, and star faces
 * plus a full sector bake are produced from it. One test compares catalog counts and sampled stars
 * with reference parameters, and the other compares the baked arrays texel by texel.
 */
namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

using System.Collections.Concurrent;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

[TestFixture]
public sealed class StarLookdevParityTests
{
    /// <summary>
    /// Check divides each texel's error by AbsTolerance plus RelTolerance times the expected
    /// magnitude. For example, an expected value of 0.5 allows 2e-7 + 1e-6 = 1.2e-6.
    /// </summary>
    private const double AbsTolerance = 2e-7;
    private const double RelTolerance = 2e-6;
    /// <summary>
    /// Keyed by case name so both tests share one bake per case; GetOrAdd may run the factory more
    /// than once under contention but stores a single result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Baked> Cache = new();

    private sealed record Baked(StarCatalog Catalog, float[] Stars, float[] StarsOther, float[] Total);

    public static IEnumerable<TestCaseData> Cases() =>
        LookdevReference.StarCases().Select(c => new TestCaseData(c).SetName($"{{m}}({c.Name})"));

    private static Baked Bake(LookdevReference.StarCase c) => Cache.GetOrAdd(c.Name, _ =>
    {
        var res = LookdevReference.Size;
        var region = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(
            c.Region, (NebulaDna)2, NebulaPaletteCatalog.Get(1, c.Family), null));
        var sector = NebulaRecipeDerivation.DeriveSector(region, c.Sector) with
        {
            YawOffset = 0, PitchOffset = 0,
        };
        var inputs = new StarCatalogInputs(res);
        var faces = new float[6][];
        // BakeFace fills inputs.Attenuation[f] and inputs.Band[f], so every face must be baked
        // before BuildCatalog reads these inputs.
        for (var f = 0; f < 6; f++)
        {
            inputs.Attenuation[f] = new float[res * res * 3];
            inputs.Band[f] = new float[res * res];
            faces[f] = NebulaCubeBaker.BakeFace(region, sector, f, res, inputs.Attenuation[f], inputs.Band[f], -1);
        }

        var catalog = SectorSkyBaker.BuildCatalog(region, sector, inputs);
        var colors = StarBaker.StarColors(catalog);
        var stars = StarBaker.BakeFace(catalog, colors, c.Face, res);
        var otherStars = StarBaker.BakeFace(catalog, colors, c.OtherFace, res);
        // The total comes from a separate full sector bake rather than from the arrays computed
        // above.
        var total = SectorSkyBaker.Bake(region, sector, res).Faces[c.Face];
        return new Baked(catalog, stars, otherStars, total);
    });

    [Category("LeftOut")]
    [TestCaseSource(nameof(Cases))]
    public void Catalog_MatchesSkycubeCatalog(LookdevReference.StarCase c)
    {
        var cat = Bake(c).Catalog;
        var expected = LookdevReference.Params.GetProperty("stars").GetProperty(c.Name);
        Assert.That(cat.Count, Is.EqualTo(expected.GetProperty("count").GetInt32()), "star count (band thinning decisions)");
        Assert.That(cat.Magnitudes.Count(m => m < 9f), Is.EqualTo(expected.GetProperty("bright9").GetInt32()));
        Assert.That(cat.Magnitudes.Count(m => m < 5f), Is.EqualTo(expected.GetProperty("bright5").GetInt32()));

        var indices = expected.GetProperty("index").EnumerateArray().Select(v => v.GetInt32()).ToArray();
        var dirs = expected.GetProperty("dirs").EnumerateArray().ToArray();
        var mags = LookdevReference.Doubles(expected.GetProperty("m"));
        var temps = LookdevReference.Doubles(expected.GetProperty("T"));
        var flux = expected.GetProperty("flux").EnumerateArray().ToArray();
        // Only the reference's sampled star indices are checked. Directions and flux hold three
        // floats per star, so star s uses entries 3s to 3s+2.
        for (var i = 0; i < indices.Length; i++)
        {
            var s = indices[i];
            var d = LookdevReference.Vec(dirs[i]);
            for (var a = 0; a < 3; a++)
                Assert.That(cat.Directions[(3 * s) + a],
                    Is.EqualTo(d[a]).Within(1e-7), $"dir {s}");
            Assert.That(cat.Magnitudes[s],
                Is.EqualTo(mags[i]).Within(1e-5), $"m {s}");
            Assert.That(cat.Temperatures[s],
                Is.EqualTo(temps[i]).Within(1e-6 * temps[i]), $"T {s}");
            var fe = LookdevReference.Vec(flux[i]);
            for (var a = 0; a < 3; a++)
                Assert.That(cat.Flux[(3 * s) + a],
                    Is.EqualTo(fe[a]).Within(1e-5 * Math.Abs(fe[a]) + 1e-30), $"flux {s}");
        }
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(Cases))]
    public void StarFaces_MatchBakeV3(LookdevReference.StarCase c)
    {
        var (_, stars, otherStars, total) = Bake(c);
        Check(c.Name + " stars main face", stars, LookdevReference.ReadFloats(c.StarsFile));
        Check(c.Name + " stars other face", otherStars, LookdevReference.ReadFloats(c.StarsOtherFile));
        Check(c.Name + " nebula + stars", total, LookdevReference.ReadFloats(c.LinearFile));
    }

    private static void Check(string name, float[] actual, float[] expected)
    {
        Assert.That(actual.Length, Is.EqualTo(expected.Length));
        double worst = 0, peak = 0;
        var over = 0;
        for (var i = 0; i < expected.Length; i++)
        {
            var err = Math.Abs((double)actual[i] - expected[i]);
            // worst keeps the largest error-to-allowance ratio, so the comparison passes only when
            // no texel exceeds a ratio of 1.
            worst = Math.Max(worst, err / (AbsTolerance + (RelTolerance * Math.Abs(expected[i]))));
            peak = Math.Max(peak, expected[i]);
            // The count of texels above 1e-3 appears only in the log line and is not asserted.
            if (expected[i] > 1e-3) over++;
        }

        TestContext.Out.WriteLine(FormattableString.Invariant(
            $"{name}: peak {peak:G4}, texels > 1e-3: {over}, worst error / tolerance {worst:G3}"));
        // An empty or all-zero reference leaves peak at 0 and fails here, instead of passing the
        // tolerance check trivially.
        Assert.That(peak, Is.GreaterThan(0.0));
        Assert.That(worst, Is.LessThanOrEqualTo(1.0), name);
    }
}
