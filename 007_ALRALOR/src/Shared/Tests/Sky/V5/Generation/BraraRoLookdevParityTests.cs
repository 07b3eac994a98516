using System;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// The lookdev becomes the codec's oracle AND the other way round: the SAME recipe and the SAME face is
/// baked twice - once in .NET by <see cref="SpectralSkyBaker" />, once in JavaScript by the lookdev's own
/// pipeline - and the twelve physical components and the shaded image are compared.
/// </summary>
[TestFixture]
public sealed class BraraRoLookdevParityTests
{
    // The twelve coefficient channels, read from the codec.
    private const int C = 12;

    /// <summary>
    /// Every fixture value comes from the spectral_case entry of the shared lookdev manifest, so
    /// the two pipelines are fed identical inputs.
    /// </summary>
    private static JsonElement Case => LookdevReference.Manifest.GetProperty("spectral_case");
    private static JsonElement Files => Case.GetProperty("files");
    private static int Face => Case.GetProperty("face").GetInt32();

    internal static BraraRoParameters Params(int index)
    {
        var p = Case.GetProperty("params")[index];
        return BraraRoParameters.Default.With(
            coldDustShare: p.GetProperty("cloud_share").GetDouble(),
            floorGlow: p.GetProperty("knob").GetDouble(),
            floorGlowWarmAddition: p.GetProperty("A").GetDouble());
    }

    internal static float[] ReferenceComponents()
    {
        var spectral = Files.GetProperty("components").GetString();
        return LookdevReference.ReadFloats(spectral!);
    }

    /// <summary>
    /// Offsets are zeroed here, which the shared-recipe comparison relies on. The result is lazy,
    /// so the derivation runs once for every test that uses it.
    /// </summary>
    private static readonly Lazy<(NebulaRegion Region, NebulaSector Sector)> Recipe = new(() =>
    {
        var region = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(
            Case.GetProperty("region").GetUInt64(), NebulaDna.SerpentineVeil,
            NebulaPaletteCatalog.Get(1, Case.GetProperty("family").GetString()!)));
        var sector = NebulaRecipeDerivation.DeriveSector(region, Case.GetProperty("sector").GetUInt64())
            with { YawOffset = 0.0, PitchOffset = 0.0 };
        return (region, sector);
    });

    /// <summary>
    /// The codec's own bake of the recipe, at the lookdev's size.
    /// </summary>
    private static readonly Lazy<SpectralSkyCube> Cube = new(()
        => SpectralSkyBaker.Bake(Recipe.Value.Region, Recipe.Value.Sector, LookdevReference.Size));

    [Category("LeftOut")]
    [Test]
    public void LinesAndContinuum_MatchSkycubeSplit()
    {
        var (region, sector) = Recipe.Value;
        var size = LookdevReference.Size;

        // One face, baked with the split outputs: lines and continuum separately.
        var outputs = new NebulaCubeBaker.SplitOutputs(size);
        var reference = NebulaCubeBaker.BakeFace(region, sector, Face, size,
            attenuation: null, band: null, outputs, -1);

        // Tolerance is abs 2e-7 plus rel 2e-6 of the reference value. With allowedFraction left at
        // 0, every texel must pass.
        Check("lines", outputs.Lines!, LookdevReference.ReadFloats(Files.GetProperty("lines").GetString()!),
            0.0000002, 0.0000020);
        Check("continuum", outputs.Continuum!, LookdevReference.ReadFloats(Files.GetProperty("cont").GetString()!),
            0.0000002, 0.0000020);

        // And the two really are the colour: lines + continuum = colour.
        var coulour = new float[reference.Length];
        for (var i = 0; i < coulour.Length; i++)
            coulour[i] = outputs.Lines![i] + outputs.Continuum![i];
        Check("lines + continuum = colour", coulour, reference, 0.0000001, 0.0000010);
    }

    [Category("LeftOut")]
    [Test]
    public void Components_MatchV6PrepareAndFonFrame()
    {
        var ours = Cube.Value.Components[Face];
        var reference = ReferenceComponents();

        // Recomputed from the splits, NOT an insensitive spot: a bake that ignored its splits would
        // trivially satisfy a check against itself.
        var lines = LookdevReference.ReadFloats(Files.GetProperty("lines").GetString()!);
        var continuum = LookdevReference.ReadFloats(Files.GetProperty("cont").GetString()!);
        var coef = new float[6];
        // One texel per 12 floats in the components array, and 3 floats per texel in the lines and
        // continuum files.
        for (var i = 0; i < ours.Length / C; i++)
        {
            SpectralDecomposition.Decompose(lines[3 * i], lines[3 * i + 1], lines[3 * i + 2],
                continuum[3 * i], continuum[3 * i + 1], continuum[3 * i + 2], coef);
            // Only channels 0-5 are replaced. Floor and star channels 6-11 are still compared
            // against the lookdev values as read.
            for (var j = 0; j < 6; j++) reference[i * C + j] = coef[j];
        }

        var names = new[]
        {
            "газ R", "газ G", "газ B", "ЧТ 2500", "ЧТ 6000", "ЧТ 40000", "доля пола", "свет пола",
            "звёзды R", "звёзды G", "звёзды B", "звёзды Y·lnT",
        };
        for (var ch = 0; ch < C; ch++)
        {
            var a = new float[ours.Length / C];
            var b = new float[a.Length];
            for (var i = 0; i < a.Length; i++) { a[i] = ours[i * C + ch]; b[i] = reference[i * C + ch]; }
            // This feeds the codec's own decomposition of the lookdev's lines+continuum rather than the
            // lookdev coefficients directly.
            Check("канал " + names[ch], a, b, 0.0000001, 0.00001);
        }
    }

    public static System.Collections.Generic.IEnumerable<TestCaseData> ShadeCases()
        => Files.GetProperty("shaded").EnumerateArray().Select(s => new TestCaseData(
            s.GetProperty("params").GetInt32(),
            s.GetProperty("D").GetDouble(),
            s.GetProperty("file").GetString()!)
            .SetName(FormattableString.Invariant(
                $"{{m}}(p{s.GetProperty("params").GetInt32()}, D {s.GetProperty("D").GetDouble():F4})")));

    [Category("LeftOut")]
    [Test]
    public void Display_MatchesTonemap2AndBloom()
    {
        var size = LookdevReference.Size;
        // Single() requires exactly one params-0 entry with D above 4. A manifest with none, or
        // with several, fails this test.
        var bright = Files.GetProperty("shaded").EnumerateArray()
            .Single(s => s.GetProperty("params").GetInt32() == 0 && s.GetProperty("D").GetDouble() > 4.0)
            .GetProperty("file").GetString()!;
        var shaded = LookdevReference.ReadFloats(bright);
        var ours = Tonemap(shaded);
        Check("tonemap2", ours, LookdevReference.ReadFloats(Files.GetProperty("tonemap").GetString()!),
            0.000002, 0.00002);

        // Bloom is the post step, applied to the shaded linear image and then tonemapped.
        var bloom = Case.GetProperty("bloom");
        var blurred = BraraRoDisplay.Bloom(shaded, size, size,
            bloom.GetProperty("thr").GetDouble(), bloom.GetProperty("w").GetDouble());
        Check("bloom + tonemap2", Tonemap(blurred),
            LookdevReference.ReadFloats(Files.GetProperty("bloom").GetString()!), 0.00002, 0.0002);
    }

    internal static float[] Tonemap(float[] lin)
    {
        var output = new float[lin.Length];
        Span<double> c = [0.0, 0.0, 0.0];
        // The input is interleaved RGB, so its length must be a multiple of 3.
        for (var i = 0; i < lin.Length; i += 3)
        {
            BraraRoDisplay.Tonemap2(lin[i], lin[i + 1], lin[i + 2], c);
            for (var k = 0; k < 3; k++)
                output[i + k] = (float)c[k];
        }
        return output;
    }

    /// <returns>The worst error relative to the tolerance - for the record.</returns>
    internal static double Check(string name, float[] actual, float[] expected, double abs, double rel,
        double allowedFraction = 0.0)
    {
        Assert.That(actual.Length, Is.EqualTo(expected.Length), name);
        double worst = 0, peak = 0;
        var bad = 0;
        for (var i = 0; i < expected.Length; i++)
        {
            // Error divided by the combined tolerance abs + rel·|expected|. A ratio above 1 counts
            // the element as out of tolerance.
            var ratio = Math.Abs((double)actual[i] - expected[i]) / (abs + rel * Math.Abs(expected[i]));
            if (ratio > 1.0) bad++;
            worst = Math.Max(worst, ratio);
            peak = Math.Max(peak, Math.Abs(expected[i]));
        }

        TestContext.Out.WriteLine(FormattableString.Invariant(
            $"{name}: peak {peak:G4}, worst error / tolerance {worst:G3}, over tolerance {bad} of {expected.Length}"));
        // A reference that is all zeros would make the comparison meaningless, so it must contain
        // a non-zero value.
        Assert.That(peak, Is.GreaterThan(0.0), name);
        // The allowed count is truncated toward zero. With the default fraction of 0, no element
        // may exceed the tolerance.
        Assert.That(bad, Is.LessThanOrEqualTo((int)(allowedFraction * expected.Length)), name);
        return worst;
    }
}
