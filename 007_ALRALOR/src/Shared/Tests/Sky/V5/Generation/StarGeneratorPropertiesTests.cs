using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Properties of the star pass, checked on synthetic catalogues so the inputs are ours. Mip levels
/// conserve star flux; brighter stars are LARGER sharp disks without a halo; two bakes of one recipe
/// are identical; constellation figures are grouped and fixed by the region; and most m &lt; limit
/// stars of the catalogue belong to groups and follow the rotated sector view.
/// </summary>
[TestFixture]
public sealed class StarGeneratorPropertiesTests
{
    private const int N = 64;

    private static StarCatalog Synthetic(params (SkyVec3 Direction, float Magnitude)[] stars)
    {
        var d = new float[stars.Length * 3];
        var temperature = new float[stars.Length];
        var magnitude = new float[stars.Length];
        var flux = new float[stars.Length * 3];
        for (var i = 0; i < stars.Length; i++)
        {
            var u = stars[i].Direction.Normalized();
            d[3 * i] = (float)u.X;
            d[3 * i + 1] = (float)u.Y;
            d[3 * i + 2] = (float)u.Z;
            // One fixed temperature for every star, so colour never varies between stars and only
            // magnitude drives the size and brightness checks.
            temperature[i] = 5800f;
            magnitude[i] = stars[i].Magnitude;
            // Flux follows the magnitude scale, 120 * 10^(-0.4 m): five magnitudes change it by a
            // factor of 100, so m=3 carries 100 times the flux of m=8. All three channels match,
            // giving a grey star.
            flux[3 * i] = flux[3 * i + 1] = flux[3 * i + 2] = (float)(120.0 * Math.Pow(10.0, -0.4 * stars[i].Magnitude));
        }

        // Group -1 marks every synthetic star as belonging to no constellation.
        return new StarCatalog(d, temperature, magnitude, flux, Enumerable.Repeat(-1, stars.Length).ToArray());
    }

    /// <summary>
    /// Maps texel coordinates on an N-wide face to a direction on the +Z face. The y axis is
    /// flipped so row 0 is the top; x=32 gives 0, the face centre.
    /// </summary>
    private static SkyVec3 OnFace4(double x, double y) =>
        new(x / N * 2.0 - 1.0, -(y / N * 2.0 - 1.0), 1.0);

    /// <summary>
    /// Rec. 709 luminance weights, applied to one RGB texel at index i.
    /// </summary>
    private static double Lum(float[] img, int i) =>
        0.2126 * img[3 * i] + 0.7152 * img[3 * i + 1] + 0.0722 * img[3 * i + 2];

    // ---- cube mips: the star mip flux is conserved level by level ----
    [Test]
    public void Mips_PreserveStarFlux()
    {
        var catalog = Synthetic(
            (OnFace4(20.3, 20.6), 3f),
            (OnFace4(41.5, 22.2), 7f),
            (OnFace4(30.7, 45.1), 12f));
        var colors = StarBaker.StarColors(catalog);
        var face = StarBaker.BakeFace(catalog, colors, /* planes */ 4, N);
        var levels = CubeMips.Build(face, N);
        // Each mip level halves the side, so a 64-texel face yields 64, 32, 16, 8 and 4; the count
        // fixes how many halvings Build performs before stopping.
        Assert.That(levels.Count, Is.EqualTo(5), "64 → 32 → 16 → 8 → 4");
        var sum0 = levels[0].Sum(v => (double)v);
        for (var level = 1; level < levels.Count; level++)
        {
            var sum = levels[level].Sum(v => (double)v);
            // Flux is conserved when each level averages its 2x2 children: a level's sum times
            // 4^level recovers the level-0 sum, e.g. level 2 sums a quarter of a quarter, so it is
            // scaled by 16.
            Assert.That(sum * Math.Pow(4, level), Is.EqualTo(sum0).Within(1e-5 * sum0), $"level {level}");
        }
    }

    [Test]
    public void Mips_PreserveFluxOfABakedFaceUpToFloatRounding()
    {
        // The same flux invariant on a REAL baked face: the last mip level, scaled back up,
        // must match the full-resolution sum at float32 relative precision.
        var (region, sector) = Derive(202, NebulaDna.IonizationFront);
        var cube = SectorSkyBaker.Bake(region, sector, 32, -1);
        var levels = CubeMips.Build(cube.Faces[4], 32);
        var sum0 = levels[0].Sum(v => (double)v);
        var sumLast = levels[levels.Count - 1].Sum(v => (double)v);
        Assert.That(sumLast * Math.Pow(4, levels.Count - 1), Is.EqualTo(sum0).Within(1e-5 * sum0));
    }

    // ---- brighter stars are larger sharp disks ----
    [Test]
    public void BrighterStars_AreLargerSharpDisks_WithFaintStarTexelBrightness()
    {
        // Stars are sharp disks — no halo, brighter stars LARGER. Three checks:
        //   (1) lit-texel COUNT grows with brightness;
        //   (2) for m < 9 the centre texel's green channel is ONE normalisation constant * the star colour;
        //   (3) even a very bright star leaves nothing outside its disk (exactly the background).
        var magnitudes = new[] { 12f, 8f, 6f, 3f };
        // The .5 offsets put each star at a texel centre, so the (int) cast further down lands on
        // the star's own centre texel.
        var litTexels = new[] { 12.5, 26.5, 40.5, 52.5 }; // x centres on row 32
        var last = 0;
        for (var k = 0; k < magnitudes.Length; k++)
        {
            var catalog = Synthetic((OnFace4(litTexels[k], 32.5), magnitudes[k]));
            var colors = StarBaker.StarColors(catalog);
            var face = StarBaker.BakeFace(catalog, colors, 4, N);
            var peak = Enumerable.Range(0, N * N).Max(i => Lum(face, i));
            // A texel counts as lit above 10% of the peak, which makes the count a measure of disk
            // size that does not depend on brightness.
            var lit = Enumerable.Range(0, N * N).Count(i => Lum(face, i) > 0.10 * peak);
            TestContext.Out.WriteLine($"m={magnitudes[k]}: radius {StarBaker.RadiusTexels(magnitudes[k]):F2} texels, lit texels {lit}");
            if (k > 0) Assert.That(lit, Is.GreaterThan(last), $"m={magnitudes[k]} must be larger than m={magnitudes[k - 1]}");
            last = lit;
            if (magnitudes[k] < 9)
            {
                // The sharp-disk peak is one normalisation constant * c.
                var dir = catalog.Directions;
                // 1 + tan² terms give the squared distance to the face plane. Raising it to 1.5
                // accounts for texels off-axis subtending a smaller solid angle.
                var centre = 1.0 + Math.Pow(dir[0] / dir[2], 2) + Math.Pow(dir[1] / dir[2], 2);
                // Texel solid-angle scale: a 60° field across 1080 pixels, rescaled to an N/2
                // half-face, squared for area, then corrected for the off-axis term.
                var norm = Math.Pow(2.0 * Math.Tan(Math.PI / 6.0) / 1080.0 * N / 2.0, 2) * Math.Pow(centre, 1.5);
                // Index + 1 selects the green channel of the centre texel on row 32.
                var centreTexel = face[3 * (32 * N + (int)litTexels[k]) + 1];
                Assert.That(centreTexel, Is.EqualTo(colors[1] * norm).Within(1e-6 * colors[1] * norm));
            }
        }

        // A very bright star leaves no halo: every texel away from the star holds exactly the background.
        var faint = Synthetic((OnFace4(32.5, 32.5), -0.5f));
        var bf = StarBaker.BakeFace(faint, StarBaker.StarColors(faint), 4, N);
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
                if (Math.Abs(x - 32) > 3 || Math.Abs(y - 32) > 3)
                    Assert.That(Lum(bf, y * N + x), Is.EqualTo(0.0), "no halo");
    }

    // ---- determinism: two bakes of one recipe — BYTE-identical, including constellations ----
    [Test]
    public void SameRecipe_TwoBakes_ByteIdentical_WithConstellations()
    {
        var (region, sector) = Derive(101, NebulaDna.ShockVeil, 3, ConstellationLayout.Default);
        var a = SectorSkyBaker.Bake(region, sector, 32, -1);
        var (region2, sector2) = Derive(101, NebulaDna.ShockVeil, 3, ConstellationLayout.Default);
        // The last Bake argument differs between the two bakes (-1 versus 1), and the output must
        // still match byte for byte, so that argument may not influence the pixels.
        var b = SectorSkyBaker.Bake(region2, sector2, 32, 1);
        for (var f = 0; f < 6; f++) Assert.That(b.Faces[f], Is.EqualTo(a.Faces[f]), $"face {f}");
        Assert.That(b.Stars.Directions, Is.EqualTo(a.Stars.Directions));
        Assert.That(b.Stars.Flux, Is.EqualTo(a.Stars.Flux));
    }

    // ---- the figures are grouped and fixed by the region ----
    [Test]
    public void Constellations_GroupedFigures_SharedByRegion()
    {
        var layout = ConstellationLayout.Default;
        var (region, _) = Derive(202, NebulaDna.IonizationFront, 0, layout);
        var stars = ConstellationGenerator.Generate(region, layout);

        // REGION-deterministic: the same recipe regenerates the same sky.
        var again = ConstellationGenerator.Generate(NebulaRecipeDerivation.DeriveRegion(region.Recipe), layout);
        Assert.That(again.Select(s => s.Direction), Is.EqualTo(stars.Select(s => s.Direction)), "repeatable by region seed");

        // ANOTHER region: the figures differ.
        var (otherRegion, _) = Derive(909, NebulaDna.IonizationFront, 0, layout);
        Assert.That(ConstellationGenerator.Generate(otherRegion, layout)[0].Direction, Is.Not.EqualTo(stars[0].Direction), "another region — other figures");

        // GROUPED: the layout's group count, a bounded star total, all brighter than the magnitude limit.
        var groups = stars.GroupBy(s => s.Group).ToList();
        Assert.That(groups.Count, Is.EqualTo(layout.GroupCount));
        Assert.That(stars.Count, Is.InRange(250, 350), "≈ 300 bright stars");
        Assert.That(stars.All(s => s.Magnitude < layout.MagnitudeLimit), Is.True);

        // The 2.6 factor gives slack over the layout's spacing, because figure shapes can leave a
        // star's nearest neighbour farther away than one nominal step.
        var maxStep = NebulaRecipeDerivation.Radians(layout.MaxSpacingDegrees) * 2.6; // adjacency slack
        foreach (var group in groups)
        {
            Assert.That(group.Count(), Is.InRange(layout.MinStars, layout.MaxStars));
            foreach (var star in group)
            {
                // The cosine is clamped to 1 so that float rounding on near-identical directions
                // cannot push Acos out of its domain.
                var nearest = group.Where(o => !ReferenceEquals(o, star)).Min(o => Math.Acos(Math.Min(1.0, o.Direction.Dot(star.Direction))));
                Assert.That(nearest, Is.LessThan(maxStep), $"group {group.Key}");
            }
        }

        // The figure FAMILY is a deterministic seeded mix: four distinct figure types exist.
        Assert.That(groups.Select(g => g.First().Figure).Distinct().Count(), Is.EqualTo(4), "chains, arcs, dippers, triangles");
    }

    // ---- groups travel with their stars, and rotate with the sector view ----
    /// <summary>
    /// Nearly every catalogue star bright enough for a figure must belong to a group, and the
    /// catalogue direction of a grouped star must be its direction in the rotated sector view,
    /// not the one the region placed it at.
    /// </summary>
    [TestCase(101UL, NebulaDna.ShockVeil, 0.99)]
    [TestCase(202UL, NebulaDna.IonizationFront, 0.85)]
    public void Catalog_BrightStarsAreMostlyInGroups_AndRotateWithSectorView(ulong region, NebulaDna dna, double minShare)
    {
        var layout = ConstellationLayout.Default;
        var (regionDna, sector) = Derive(region, dna, 1UL, layout);

        // A ROTATED sector view.
        Assert.That(sector.YawOffset, Is.Not.EqualTo(0.0));

        // Six faces of unit attenuation and a flat band.
        var inputs = new StarCatalogInputs(8);
        for (var f = 0; f < 6; f++)
        {
            // Attenuation 1 and a constant band keep extinction out of the picture, so magnitudes
            // come only from the generator.
            inputs.Attenuation[f] = Enumerable.Repeat(1f, 8 * 8 * 3).ToArray();
            inputs.Band[f] = Enumerable.Repeat(0.5f, 8 * 8).ToArray();
        }

        var catalog = SectorSkyBaker.BuildCatalog(regionDna, sector, inputs);

        // THE INVARIANT: nearly every star bright enough for a figure lives ON one.
        var bright = 0; var inGroup = 0;
        for (var s = 0; s < catalog.Count; s++)
            if (catalog.Magnitudes[s] < layout.MagnitudeLimit)
            {
                bright++;
                if (catalog.Group[s] >= 0) inGroup++;
            }

        // If no star is brighter than the limit, bright is 0 and the share is NaN, which fails the
        // assertion.
        var share = (double)inGroup / bright;
        TestContext.Out.WriteLine($"bright (m<5) {bright}, in groups {inGroup} ({share:P1})");
        Assert.That(share, Is.GreaterThanOrEqualTo(minShare));

        // ROTATES WITH THE SECTOR VIEW: the catalogue direction is where the first group star sits
        // in the sector view — not where the region placed it.
        var world = ConstellationGenerator.Generate(regionDna, layout);
        // First catalogue entry tagged with group 0; IndexOf returns -1 when that group is
        // missing.
        var first = Array.IndexOf(catalog.Group, 0);
        var expected = NebulaCubeBaker.CubeDirectionOf(regionDna, sector, world[0].Direction);
        Assert.That(catalog.Directions[3 * first], Is.EqualTo(expected.X).Within(1e-6));
        Assert.That(catalog.Directions[3 * first + 2], Is.EqualTo(expected.Z).Within(1e-6));
        // Guards against a yaw that barely moves the star, which would let the previous two checks
        // pass even without any rotation.
        Assert.That(Math.Abs(world[0].Direction.X - expected.X) + Math.Abs(world[0].Direction.Z - expected.Z),
            Is.GreaterThan(1e-3), "view actually moves the figure");
    }

    // ---- helpers ----
    private static (NebulaRegion Region, NebulaSector Sector) Derive(
        ulong regionSeed, NebulaDna dna, ulong sectorSeed = 0, ConstellationLayout? layout = null)
    {
        var recipe = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(
            RegionSeed: regionSeed,
            Dna: dna,
            Family: NebulaPaletteCatalog.IndigoDust,
            Constellations: layout));
        return (recipe, NebulaRecipeDerivation.DeriveSector(recipe, sectorSeed));
    }
}
