/*
 * Tests the v4 nebula archetypes end to end: region and sector derivation, cube face baking,
 * spectral decomposition, and the recipe contract with its binary codec and background input hash.
 * Most tests start from Derive, which builds a region and sector from a DNA and palette family and
 * attaches a light source only when the region has a v4 morphology or a serpent shape. The shape
 * tests sample the sky through each archetype's own volume renderer and compare the results by
 * correlation. The contract tests build full sector recipes through Recipe or a local factory and
 * check validation, codec round trips and hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation
{
    using Math = System.Math;
    /// <summary>The v4 archetypes: the planetary forest of rings, and the cloth that falls through the star's light.</summary>
    [TestFixture]
    public sealed class NebulaV4ArchetypeTests
    {
        /// <summary>
        /// Builds a region recipe with the fixed palette variant 2 of the given family and derives
        /// the region, then the sector for the given index. Defaults are region 202, sector 0 and a
        /// 25000 K light.
        /// </summary>
        private static (NebulaRegion, NebulaSector) Derive(NebulaDna dna, string family, ulong region = 202UL, ulong sector = 0UL, double temperature = 25000.0)
        {
            var palette = NebulaPaletteCatalog.Get(2, family);
            var P = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(region, dna, palette, null, null, null));
            var S = NebulaRecipeDerivation.DeriveSector(P, sector);
            // A region without morphology or serpent keeps a null Illuminator, so the archetypes
            // that have neither never receive a light here.
            if (P.Morphology is not null || P.Serpent is not null)
            {
                // The light points along the region's primary axis, or its plain axis when there
                // is no morphology. It is nudged by 0.15 in Y and renormalised, so it sits near
                // the nebula without lying exactly on its axis.
                var light = (NebulaCubeBaker.CubeDirectionOf(P, S, P.Morphology?.PrimaryAxis ?? P.Axis) + new SkyVec3(0.0, 0.15, 0.0)).Normalized();
                S = S with { Illuminator = new NebulaIlluminator(light, temperature) };
            }
            return (P, S);
        }

        /// <summary>
        /// Finds the cube face that contains the region axis's cube direction, so bakes cover the
        /// face where the nebula is centred.
        /// </summary>
        private static int AxisFace(NebulaRegion P, NebulaSector S) =>
            NebulaCubeBaker.FaceOf(NebulaCubeBaker.CubeDirectionOf(P, S, P.Axis));

        /// <summary>
        /// Weighted luminance of pixel p in an interleaved RGB buffer. For example, p = 2 reads
        /// rgb[6], rgb[7] and rgb[8].
        /// </summary>
        private static double Lum(float[] rgb, int p) =>
            0.2126 * rgb[3 * p] + 0.7152 * rgb[3 * p + 1] + 0.0722 * rgb[3 * p + 2];

        [Test, TestCase(NebulaDna.PlanetaryShell, "Crimson", TestName = "Determinism_PlanetaryShell"),
         TestCase(NebulaDna.ReflectionMist, "Azure", TestName = "Determinism_ReflectionMist"),
         TestCase(NebulaDna.PeriodicDustShells, "Crimson", TestName = "Determinism_PeriodicDustShells"),
         TestCase(NebulaDna.SerpentineVeil, "Crimson", TestName = "Determinism_SerpentineVeil")]
        public void SameRecipe_TwoRuns_ByteIdentical_AnyParallelism(NebulaDna dna, string family)
        {
            var (P, S) = Derive(dna, family);
            var face = AxisFace(P, S);
            // The last argument is varied between the two bakes of one face, which must match byte
            // for byte. A third bake from a fresh derivation rules out hidden state carried
            // between runs.
            var a = NebulaCubeBaker.BakeFace(P, S, face, 32, -1);
            var b = NebulaCubeBaker.BakeFace(P, S, face, 32, 1);
            var (P2, S2) = Derive(dna, family);
            var c = NebulaCubeBaker.BakeFace(P2, S2, face, 32, -1);
            Assert.That(b, Is.EqualTo(a));
            Assert.That(c, Is.EqualTo(a));
            Assert.That(a.All(float.IsFinite), Is.True);
            // Guards against a trivially equal all-zero bake passing the determinism checks.
            Assert.That(a.Max(), Is.GreaterThan(0.01f), "the nebula is visible on its own face");
        }

        [Test, TestCase(NebulaDna.PlanetaryShell, "Crimson"), TestCase(NebulaDna.ReflectionMist, "Azure")]
        public void OtherSector_SameRegionShape_DifferentDetail(NebulaDna dna, string family)
        {
            var (P, S0) = Derive(dna, family);
            // Same region seed, sector 1 instead of 0: the region stays shared while the sector's
            // morphology and the baked face must both change.
            var S1 = Derive(dna, family, sector: 1).Item2;
            Assert.That(S1.Morphology, Is.Not.EqualTo(S0.Morphology));
            // The region morphology must carry between three and five layer opacities, inclusive.
            Assert.That(P.Morphology!.LayerOpacities.Count, Is.InRange(3, 5));
            var face = AxisFace(P, S0);
            Assert.That(NebulaCubeBaker.BakeFace(P, S1, face, 24), Is.Not.EqualTo(NebulaCubeBaker.BakeFace(P, S0, face, 24)));
        }

        /// <summary>The laboratory forms must not have a production face.</summary>
        [Test]
        public void ArchetypesAandF_HaveNoV4Morphology()
        {
            foreach (var dna in new[] { NebulaDna.IonizationFront, NebulaDna.ShockVeil })
            {
                var (P, S) = Derive(dna, "Azure");
                Assert.That(P.Morphology, Is.Null);
                Assert.That(S.Morphology, Is.Null);
                // Derive sets an illuminator whenever morphology or serpent is present, so a null
                // Illuminator also shows there is no serpent shape.
                Assert.That(S.Illuminator, Is.Null);
            }
        }

        /// <summary>
        /// Largest absolute Pearson correlation allowed between two archetypes' shape maps.
        /// </summary>
        private const double ShapeCorrelationLimit = 0.5;

        /// <summary>A map of the region's own large-scale shape, through its own section function.</summary>
        private static double[] ShapeMap(NebulaDna dna)
        {
            // Every archetype is mapped with the same family, region and sector, so the maps
            // differ only through the DNA.
            var (P, S) = Derive(dna, "Azure");
            var values = new List<double>();
            var opacities = new List<int>();
            var sectionV0 = new NebulaVolume(P, S);
            // Only archetypes with a v4 morphology get a v4 volume; A and F are rendered through
            // the older volume's own methods further down.
            var section0 = P.Morphology is null ? null : new NebulaV4Volume(P, S, P.Morphology.PrimaryAxis, 25000.0);
            var rgb = new float[3];
            var rgb2 = new float[3];
            var rgb3 = new float[3];
            // The golden angle, used to spread 8000 points evenly over the sphere on a Fibonacci
            // spiral. Point i has height z = 1 - 2(i + 0.5)/8000 and turns by i golden angles
            // around the Y axis.
            var golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (var i = 0; i < 8000; i++)
            {
                var z = 1.0 - 2.0 * (i + 0.5) / 8000.0;
                var rr = Math.Sqrt(1.0 - z * z);
                var angle = golden * i;
                var x = (float)(rr * Math.Cos(angle));
                var y = (float)z;
                var w = (float)(rr * Math.Sin(angle));
                // Keeps only points within a fixed angular cutoff of the region axis, so the map
                // covers the nebula's own neighbourhood.
                if (x * P.Axis.X + y * P.Axis.Y + w * P.Axis.Z < Math.Cos(1.2217304763960306)) continue;
                if (dna == NebulaDna.IonizationFront) sectionV0.RenderIonizationFront(x, y, w, 0.5f, rgb, rgb2, rgb3);
                else if (dna == NebulaDna.ShockVeil)
                {
                    sectionV0.RenderShockVeil(x, y, w, out rgb[0], out rgb[1], out rgb[2]);
                    // ShockVeil writes only the first buffer, so the second is zeroed to keep the
                    // luminance sum below from using stale values.
                    rgb2[0] = rgb2[1] = rgb2[2] = 0f;
                }
                else section0!.Render(x, y, w, rgb, rgb2, rgb3);
                // Luminance of the first two output buffers added together; the third buffer is
                // not used in the map.
                var level = 0.2126 * (rgb[0] + rgb2[0]) + 0.7152 * (rgb[1] + rgb2[1]) + 0.0722 * (rgb[2] + rgb2[2]);
                // The 0.001 offset keeps the log finite where the render is black, since
                // log(0.001) is about -6.9.
                values.Add(Math.Log(level + 0.001));
                // Bins each point by its angular distance from the axis in fixed steps. The cutoff
                // above must keep every bin index under 16, the size of the arrays below.
                opacities.Add((int)(Math.Acos(Math.Clamp(
                    x * P.Axis.X + y * P.Axis.Y + w * P.Axis.Z, -1.0, 1.0)) / 0.08726646259971647));
            }
            var result = values.ToArray();
            var sum = new double[16];
            var n = new int[16];
            for (var i = 0; i < result.Length; i++) { sum[opacities[i]] += result[i]; n[opacities[i]]++; }
            // Subtracting each ring's mean removes the radial brightness profile. What remains is
            // the shape that varies around the axis, which is what the correlation test compares.
            for (var i = 0; i < result.Length; i++) result[i] -= sum[opacities[i]] / n[opacities[i]];
            return result;
        }

        /// <summary>
        /// Pairs a[i] with b[i], so b must be at least as long as a and both must come from the
        /// same list of kept points. A constant array makes the denominator zero and the result
        /// NaN, which fails any LessThan check.
        /// </summary>
        private static double Pearson(double[] a, double[] b)
        {
            var ma = a.Average();
            var mb = b.Average();
            double sumAa = 0, sumBb = 0, sumAb = 0;
            for (var i = 0; i < a.Length; i++)
            {
                var da = a[i] - ma;
                var db = b[i] - mb;
                sumAa += da * da;
                sumBb += db * db;
                sumAb += da * db;
            }
            return sumAb / Math.Sqrt(sumAa * sumBb);
        }

        [Test]
        public void LargeScaleShape_DAndH_DoNotRepeatAOrF()
        {
            // The four maps come from the laboratory forms A and F and the production forms D and
            // H, named after the letters used in the log line.
            var a = ShapeMap(NebulaDna.IonizationFront);
            var b = ShapeMap(NebulaDna.ShockVeil);
            var d = ShapeMap(NebulaDna.PlanetaryShell);
            var h = ShapeMap(NebulaDna.ReflectionMist);
            var rDa = Pearson(d, a);
            var rDb = Pearson(d, b);
            var rHa = Pearson(h, a);
            var rHb = Pearson(h, b);
            var rDh = Pearson(d, h);
            TestContext.Out.WriteLine($"r(D,A)={rDa:F3} r(D,F)={rDb:F3} r(H,A)={rHa:F3} r(H,F)={rHb:F3} r(D,H)={rDh:F3}");
            // The limit applies in absolute value, so a strong anti-correlation also fails.
            foreach (var r in new[] { rDa, rDb, rHa, rHb, rDh })
                Assert.That(Math.Abs(r), Is.LessThan(ShapeCorrelationLimit));
            // A second map of the same archetype must correlate exactly, showing ShapeMap is
            // deterministic.
            Assert.That(Pearson(d, ShapeMap(NebulaDna.PlanetaryShell)), Is.EqualTo(1.0).Within(1e-12));
        }

        [Test, TestCase(NebulaDna.PlanetaryShell, "Crimson"), TestCase(NebulaDna.ReflectionMist, "Azure"),
         TestCase(NebulaDna.PeriodicDustShells, "Crimson"), TestCase(NebulaDna.SerpentineVeil, "Crimson")]
        public void SpectralChannels_RestoreRest_AndCarryTheRightLight(NebulaDna dna, string family)
        {
            var (P, S) = Derive(dna, family);
            // Each texel of Components holds 12 floats. RestColor rebuilds a flat colour from
            // them, and the test compares that colour with the baked Colour.
            var cube = SpectralSkyBaker.Bake(P, S, 32);
            var rest = new double[3];
            var relativeError = 0.0;
            var texels = 0;
            double gasDominated = 0, continuum = 0;
            var maximum = 0.0;
            for (var face = 0; face < 6; face++)
                for (var index = 0; index < 32 * 32; index++)
                    maximum = Math.Max(maximum, Lum(cube.Colour[face], index));
            for (var face = 0; face < 6; face++)
                for (var index = 0; index < 32 * 32; index++)
                {
                    var texel = cube.Components[face].AsSpan(index * 12, 12);
                    BraraRoShading.RestColor(texel, rest);
                    var restLevel = Lum(cube.Colour[face], index);
                    var flatLevel = 0.2126 * rest[0] + 0.7152 * rest[1] + 0.0722 * rest[2];
                    // Skips texels where the luminance of components 8 to 10 exceeds 5% of the
                    // rest level, and texels dimmer than 10% of the cube maximum. Only bright
                    // texels dominated by the other components are measured.
                    if (0.2126 * texel[8] + 0.7152 * texel[9] + 0.0722 * texel[10] > 0.05 * restLevel || restLevel < 0.1 * maximum) continue;
                    texels++;
                    relativeError += Math.Abs(flatLevel - restLevel) / restLevel;
                    // Components 0 to 2 are summed as the line part and 3 to 5 as the continuum,
                    // matching the share printed and asserted below.
                    gasDominated += texel[0] + texel[1] + texel[2];
                    continuum += texel[3] + texel[4] + texel[5];
                }
            var share = gasDominated / (gasDominated + continuum);
            TestContext.Out.WriteLine($"{dna}: texels {texels}, mean rest error {relativeError / texels:P3}, lines share {share:P2}");
            // The serpentine veil covers fewer qualifying texels, so it needs only more than 5
            // instead of more than 40.
            Assert.That(texels, Is.GreaterThan(dna == NebulaDna.SerpentineVeil ? 5 : 40));
            // The mean relative gap between the rebuilt and baked luminance must stay under 3%.
            Assert.That(relativeError / texels, Is.LessThan(0.03));
            if (dna == NebulaDna.ReflectionMist)
                Assert.That(share, Is.LessThan(0.005), "reflected starlight is continuum");
            else
                Assert.That(share, Is.GreaterThan(0.5), "shells and the serpentine veil shine in gas lines");
        }

        [Test]
        public void PlanetaryShell_OxygenInside_HydrogenOutside()
        {
            var (P, S) = Derive(NebulaDna.PlanetaryShell, "Crimson");
            // Uses a 3600 K light instead of Derive's default.
            var section = new NebulaV4Volume(P, S, P.Morphology!.PrimaryAxis, 3600.0);
            var frame = new V4MorphologyFrame(P.Dna, P.Morphology, S.Morphology, P.Morphology.PrimaryAxis);
            var rgb = new float[3];
            var rgb2 = new float[3];
            var rgb3 = new float[3];
            Span<float> spectrum = stackalloc float[6];
            double inOIII = 0, inSII = 0, outOIII = 0, outSII = 0;
            // A fixed seed keeps the 20000 sampled directions the same on every run.
            var random = new Random(7);
            for (var sample = 0; sample < 20000; sample++)
            {
                var direction = new SkyVec3(random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1);
                // Vectors near the cube centre are dropped before normalising, to avoid dividing
                // by a near-zero norm.
                if (direction.Norm() < 1e-3) continue;
                direction = direction.Normalized();
                var x = (float)direction.X;
                var y = (float)direction.Y;
                var z = (float)direction.Z;
                var offset = S.Morphology!.SeedOffset;
                // The sector's detail scale is clamped to 0.86 to 1.14 before scaling by 1.55. For
                // example, 1.30 gives 1.14 × 1.55 ≈ 1.767.
                var detail = 1.55f * (float)Math.Clamp(S.Morphology.DetailScale, 0.86, 1.14);
                // The noise channels u, v and t sampled here at the sector's seed offset are
                // passed to the frame's mask evaluation below.
                NebulaV4Noise.NebulaTex(x * detail + 30f + (float)offset.X, y * detail + 30f + (float)offset.Y,
                    z * detail + 30f + (float)offset.Z, out var u, out var v, out _, out var t);
                section.Render(x, y, z, rgb, rgb2, rgb3);
                // Directions the volume renders as practically black carry no spectrum and are
                // skipped.
                if (rgb[0] + rgb[1] + rgb[2] < 1e-3f) continue;
                SpectralDecomposition.Decompose(rgb[0], rgb[1], rgb[2], 0, 0, 0, spectrum);
                var mask = frame.Evaluate(x, y, z, u, v, t);
                // Samples with Outer under 0.2 count as inside and those above 0.8 as outside.
                // Anything between is ignored, so the two groups do not overlap.
                if (mask.Outer < 0.2f)
                {
                    inSII += spectrum[0]; inOIII += spectrum[1];
                }
                else if (mask.Outer > 0.8f)
                {
                    outSII += spectrum[0]; outOIII += spectrum[1];
                }
            }
            // The OIII share is OIII / (OIII + SII). If either group collected nothing this is 0/0
            // = NaN and the asserts fail.
            var inside = inOIII / (inOIII + inSII);
            var outside = outOIII / (outOIII + outSII);
            TestContext.Out.WriteLine($"inside OIII share {inside:P1}, outside OIII share {outside:P1}");
            Assert.That(inside, Is.GreaterThan(0.6));
            Assert.That(outside, Is.LessThan(0.4));
            // Beyond the two bounds, the inside share must exceed the outside share by more than
            // 0.3.
            Assert.That(inside - outside, Is.GreaterThan(0.3));
        }

        /// <summary>
        /// Builds a full sector recipe whose nebula always uses the Azure family, palette variant
        /// 2. Only the DNA and the sun temperature vary between calls.
        /// </summary>
        private static SectorVisualRecipe Recipe(NebulaDna dna, double sunKelvin = 5778.0)
        {
            const int key = 1, keyVersion = 2, scale = 1, sectorVersion = 1;
            const string generator = "sky-animation-v1";
            const double density = 0.75;
            const string radianceVersion = "radiance-v1";
            const string compositionVersion = "composition-v1";
            const SmoothBackgroundLayerKind layerKind = SmoothBackgroundLayerKind.Nebula;
            const BackgroundModifierKind modifierKind = BackgroundModifierKind.StellarWind;
            const BackgroundLandmarkKind landmarkKind = BackgroundLandmarkKind.Cultural;
            const string licence = "LicenseRef-ALRALOR";
            const string privacyAndNoticeRecord = "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt";
            const string visualDataVersion = "visual-data";
            const int visualDataSchemaVersion = 1;
            const string catalogCompositionHash = "catalog-a";
            var nebula = new NebulaComponent(dna, 2, "Azure", SkyNebulaVersions.Generator);
            return ReferenceSkyRecipeFactory.Create(key, keyVersion, scale, sectorVersion, generator, density, sunKelvin, 1.1, radianceVersion,
                compositionVersion, "reflection-mist", layerKind, modifierKind, landmarkKind, licence,
                privacyAndNoticeRecord, visualDataVersion, visualDataSchemaVersion, catalogCompositionHash, false, null,
                null, null, nebula, null, null, null);
        }

        [Test, TestCase(NebulaDna.PlanetaryShell), TestCase(NebulaDna.ReflectionMist),
         TestCase(NebulaDna.PeriodicDustShells), TestCase(NebulaDna.SerpentineVeil)]
        public void Contract_NewDna_ValidatesAndRoundTripsThroughCodec(NebulaDna dna)
        {
            const double sunKelvin = 5778.0;
            var recipe = Recipe(dna, sunKelvin);
            var validation = SectorVisualRecipeValidator.Validate(recipe);
            Assert.That(validation.IsValid, Is.True);

            // Serialising the restored recipe must give the same bytes again, so the codec loses
            // and adds nothing for these DNAs.
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(recipe);
            var restored = SectorVisualRecipeBinaryCodec.Deserialize(bytes);
            Assert.That(restored.Nebula!.Dna, Is.EqualTo(dna));
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(restored), Is.EqualTo(bytes));
            // Pins the exact generator string; any change to it makes this test fail.
            Assert.That(SkyNebulaVersions.Generator, Is.EqualTo("sky-nebula-lookdev-v2-cs-5"));
        }

        [Test]
        public void Contract_IlluminatorKeysTheBackground_OnlyForDAndH()
        {
            // For the four v4 archetypes the sun temperature reaches the background input hash.
            // For A and F below it does not, matching their lack of an illuminator.
            foreach (var dna in new[] { NebulaDna.PlanetaryShell, NebulaDna.ReflectionMist, NebulaDna.PeriodicDustShells, NebulaDna.SerpentineVeil })
            {
                var hot = SkyGenerationInput.Create(Recipe(dna, 25000)).SmoothBackgroundInputHash;
                var cool = SkyGenerationInput.Create(Recipe(dna, 5778)).SmoothBackgroundInputHash;
                Assert.That(hot, Is.Not.EqualTo(cool));
            }
            foreach (var dna in new[] { NebulaDna.IonizationFront, NebulaDna.ShockVeil })
            {
                var hot = SkyGenerationInput.Create(Recipe(dna, 25000)).SmoothBackgroundInputHash;
                var cool = SkyGenerationInput.Create(Recipe(dna, 5778)).SmoothBackgroundInputHash;
                Assert.That(hot, Is.EqualTo(cool));
            }
        }

        [Test]
        public void Contract_SerpentBend_IsRecipeData_OnlyForSerpentineVeil()
        {
            // Local factory that varies only the DNA and the serpent bend amplitude and half-wave
            // count, at a fixed distance of 1.6.
            SectorVisualRecipe With(NebulaDna dna, double? bend, double? waves) =>
                ReferenceSkyRecipeFactory.Create(1, 2, 1, 1, "sky-animation-v1", 0.75, 5778.0, 1.1, "radiance-v1",
                    "composition-v1", "reflection-mist",
                    SmoothBackgroundLayerKind.Nebula, BackgroundModifierKind.StellarWind, BackgroundLandmarkKind.Cultural,
                    "LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data", 1, "catalog-a", false, null, null, null,
                    new NebulaComponent(dna, 2, "Crimson", SkyNebulaVersions.Generator)
                    { Shape = new NebulaShape { Distance = 1.6, BendAmplitude = bend, BendHalfWaves = waves } }, null, null, null);

            var bent = With(NebulaDna.SerpentineVeil, 0.2, 2.0);
            var restored = SectorVisualRecipeBinaryCodec.Deserialize(SectorVisualRecipeBinaryCodec.Serialize(bent));
            Assert.That(restored.Nebula!.Shape!.BendAmplitude, Is.EqualTo(0.2));
            Assert.That(restored.Nebula.Shape.BendHalfWaves, Is.EqualTo(2.0));
            Assert.That(SkyGenerationInput.Create(bent).SmoothBackgroundInputHash,
                Is.Not.EqualTo(SkyGenerationInput.Create(With(NebulaDna.SerpentineVeil, 0.1, 2.0)).SmoothBackgroundInputHash));
            // For a non-serpentine DNA the bend values do not reach the bytes: recipes with and
            // without them serialise identically.
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(With(NebulaDna.ShockVeil, 0.2, 2.0)),
                Is.EqualTo(SectorVisualRecipeBinaryCodec.Serialize(With(NebulaDna.ShockVeil, null, null))));
            // Following the generator binding, a recipe bend of 0.2 becomes a derived amplitude of
            // magnitude 0.4 × HalfLength.
            var shape = NebulaRecipeDerivation.DeriveRegion(NebulaRecipeBinding.ToGeneratorInput(bent).Region).Serpent!;
            Assert.That(shape.BendHalfWaves, Is.EqualTo(2.0));
            Assert.That(Math.Abs(shape.BendAmplitude), Is.EqualTo(0.4 * shape.HalfLength).Within(1e-12));
            // A bend of 0.5 is rejected by the validator, while 0.2 and 0.1 are accepted.
            Assert.That(SectorVisualRecipeValidator.Validate(With(NebulaDna.SerpentineVeil, 0.5, 2.0)).IsValid, Is.False);
        }

        [Test]
        public void Binding_PassesPrimaryLuminaryToTheGenerator()
        {
            var hot = Recipe(NebulaDna.ReflectionMist, 25000.0);
            var input = NebulaRecipeBinding.ToGeneratorInput(hot);
            Assert.That(input.Illuminator, Is.Not.Null);
            Assert.That(input.Illuminator!.TemperatureKelvin, Is.EqualTo(25000));
            // The binding must hand the generator a unit-length direction.
            Assert.That(input.Illuminator.CubeDirection.Norm(), Is.EqualTo(1.0).Within(1e-12));
            var region = NebulaRecipeDerivation.DeriveRegion(input.Region);
            var sector = NebulaRecipeBinding.DeriveSector(input, region);
            // The sector derived through the binding must carry the very illuminator the binding
            // produced.
            Assert.That(sector.Illuminator, Is.EqualTo(input.Illuminator));
            var first = NebulaRecipeBinding.BakeFace(hot, 4, 16);
            // The same face bake at 3500 K instead of 25000 K must differ, showing the light
            // temperature reaches the pixels.
            var cool = NebulaRecipeBinding.BakeFace(Recipe(NebulaDna.ReflectionMist, 3500.0), 4, 16);
            Assert.That(first, Is.Not.EqualTo(cool));
        }
    }
}
